using System;
using System.IO;
using System.Linq;
using Nancy;
using VideoChrome.Chromecast;
using VideoChrome.Utilities;

namespace VideoChrome.WebService
{
    /// <summary>
    /// Serves each item of the playlist that ChromecastManager holds at its network path: the file
    /// itself, by byte range when asked, or ffmpeg's live conversion when ConversionManager says so.
    /// Anything else gets 404.
    /// </summary>
    public class AssetsController : NancyModule
    {
        /// <summary>
        /// Set when the window closes; the streams that are running end.
        /// </summary>
        public static bool IsShuttingDown { get; set; }

        public AssetsController()
        {
            Get["/{fileName}"] = parameters => Serve((string)parameters.fileName);
        }

        private object Serve(string fileName)
        {
            var item = ChromecastManager.Instance.GetPlaylistItem(NetworkHelper.GetNetworkPath(fileName));
            if (item == null)
            {
                return HttpStatusCode.NotFound;
            }

            return ConversionManager.Instance.IsConversionNeeded(item.FilePath) ? ServeConversion(item) : ServeFile(item.FilePath);
        }

        /// <summary>
        /// "Range: bytes=start-" or "bytes=start-end" gives 206 with that part, so the device can seek.
        /// </summary>
        private Response ServeFile(string filePath)
        {
            var length = new FileInfo(filePath).Length;
            long start = 0;
            long end = length - 1;
            var response = new Response { ContentType = "video/mp4" };
            var range = Request.Headers["Range"].FirstOrDefault();
            if (range != null)
            {
                var bounds = range.Replace("bytes=", "").Split('-');
                start = long.Parse(bounds[0]);
                if (bounds[1] != "")
                {
                    end = Math.Min(long.Parse(bounds[1]), end);
                }

                response.StatusCode = HttpStatusCode.PartialContent;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{length}";
            }

            response.Headers["Accept-Ranges"] = "bytes";
            response.Headers["Content-Length"] = (end - start + 1).ToString();
            response.Contents = body =>
            {
                using (var file = File.OpenRead(filePath))
                {
                    file.Position = start;
                    Copy(file, body, end - start + 1);
                }
            };
            return response;
        }

        /// <summary>
        /// ffmpeg starts at the item's StartTime, which the window sets when it seeks.
        /// </summary>
        private Response ServeConversion(PlaylistItem item)
        {
            var startTime = VideoHelper.GetVideoInfo(item.NetworkPath).StartTime;
            return new Response
            {
                ContentType = "video/mp4",
                Contents = body =>
                {
                    var ffmpeg = ConversionManager.Instance.StartConversion(item.FilePath, startTime);
                    try
                    {
                        Copy(ffmpeg.StandardOutput.BaseStream, body, long.MaxValue);
                    }
                    finally
                    {
                        ConversionManager.Instance.StopConversion(ffmpeg);
                    }
                }
            };
        }

        private static void Copy(Stream from, Stream to, long count)
        {
            var buffer = new byte[81920];
            int read;
            while (count > 0 && !IsShuttingDown && (read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
            {
                to.Write(buffer, 0, read);
                count -= read;
            }
        }
    }
}
