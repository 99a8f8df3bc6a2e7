using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VideoChrome.Utilities
{
    /// <summary>
    /// Decides which files the device gets converted, and runs ffmpeg for them.
    /// </summary>
    public class ConversionManager
    {
        private readonly List<Process> _conversions = new List<Process>();

        public static ConversionManager Instance { get; } = new ConversionManager();

        /// <summary>
        /// Set by the window's checkbox: every file is served converted.
        /// </summary>
        public bool ForceConversion { get; set; }

        /// <summary>
        /// An .mp4 goes as it is; anything else (.mkv, .avi) the device can't play as it is.
        /// </summary>
        public bool IsConversionNeeded(string filePath)
        {
            return ForceConversion || !string.Equals(Path.GetExtension(filePath), ".mp4", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts ffmpeg converting the file from startTime (seconds) to H.264/AAC in fragmented MP4 on
        /// its standard output.
        /// </summary>
        public Process StartConversion(string filePath, float startTime)
        {
            var arguments = string.Format(CultureInfo.InvariantCulture,
                "-nostdin -loglevel error -ss {0} -i \"{1}\" -c:v libx264 -preset veryfast -pix_fmt yuv420p -c:a aac -f mp4 -movflags frag_keyframe+empty_moov pipe:1",
                startTime, filePath);
            var ffmpeg = Process.Start(new ProcessStartInfo(VideoHelper.FfmpegPath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            lock (_conversions)
            {
                _conversions.Add(ffmpeg);
            }

            return ffmpeg;
        }

        public void StopConversion(Process ffmpeg)
        {
            lock (_conversions)
            {
                _conversions.Remove(ffmpeg);
            }

            if (!ffmpeg.HasExited)
            {
                ffmpeg.Kill();
            }
        }

        /// <summary>
        /// Ends every ffmpeg that runs.
        /// </summary>
        public void StopConversion()
        {
            lock (_conversions)
            {
                foreach (var ffmpeg in _conversions.ToList())
                {
                    StopConversion(ffmpeg);
                }
            }
        }
    }
}
