using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using VideoChrome.Chromecast;

namespace VideoChrome.Utilities
{
    public class MediaInfo
    {
        /// <summary>
        /// Seconds; 0 when unknown.
        /// </summary>
        public float Duration { get; set; }

        /// <summary>
        /// The second that a converted item's stream starts at, and its reported position counts from.
        /// </summary>
        public float StartTime { get; set; }

        /// <summary>
        /// Set by the window before it seeks, so the next load keeps StartTime.
        /// </summary>
        public bool IsSeeking { get; set; }
    }

    public static class VideoHelper
    {
        private static readonly ConcurrentDictionary<string, MediaInfo> VideoInfos = new ConcurrentDictionary<string, MediaInfo>();

        public static string FfmpegPath { get; private set; } = "ffmpeg";
        public static string FfprobePath { get; private set; } = "ffprobe";

        /// <summary>
        /// Takes ffmpeg and ffprobe from beside the program, else from PATH.
        /// </summary>
        public static void Init()
        {
            FfmpegPath = FindTool("ffmpeg");
            FfprobePath = FindTool("ffprobe");
        }

        private static string FindTool(string name)
        {
            var besideProgram = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");
            return File.Exists(besideProgram) ? besideProgram : name;
        }

        /// <summary>
        /// The one info kept for the network path; its duration is read with ffprobe from the file of
        /// the playlist item at that path.
        /// </summary>
        public static MediaInfo GetVideoInfo(string networkPath)
        {
            return VideoInfos.GetOrAdd(networkPath, x => new MediaInfo { Duration = ReadDuration(x) });
        }

        private static float ReadDuration(string networkPath)
        {
            var item = ChromecastManager.Instance.GetPlaylistItem(networkPath);
            if (item == null)
            {
                return 0;
            }

            var arguments = $"-v error -show_entries format=duration -of csv=p=0 \"{item.FilePath}\"";
            using (var ffprobe = Process.Start(new ProcessStartInfo(FfprobePath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }))
            {
                var output = ffprobe.StandardOutput.ReadToEnd().Trim();
                ffprobe.WaitForExit();
                float duration;
                return float.TryParse(output, NumberStyles.Float, CultureInfo.InvariantCulture, out duration) ? duration : 0;
            }
        }
    }
}
