/*
 * A shared xUnit fixture that sets the environment, makes three short test clips in a fresh
 * temporary folder, builds a track for each, and starts the web server at the VideoChrome address.
 * Test classes marked with the "Service" collection receive one instance, built before their first
 * test and disposed after their last. Static helpers run processes, send HTTP requests and read
 * bodies. Parallel runs are turned off for the whole assembly, because tests change process-wide
 * environment variables and shared singletons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using VideoChrome.Chromecast;
using VideoChrome.Utilities;
using VideoChrome.ViewModels;
using VideoChrome.WebService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoChrome.Tests
{
    /// <summary>
    /// The web service on 127.0.0.1 (VIDEOCHROME_IP), two stand-in receivers, and three 4-second
    /// MPEG-4 part 2 clips made with ffmpeg.
    /// </summary>
    public class Service : IDisposable
    {
        private readonly WebServer _webServer = new WebServer();

        public Service()
        {
            // Set first, because the tracks' network paths and the server address below are built
            // from it.
            Environment.SetEnvironmentVariable("VIDEOCHROME_IP", "127.0.0.1");
            Environment.SetEnvironmentVariable("GOOGLECAST_RECEIVERS", "Living Room, Bedroom");
            VideoHelper.Init();
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The space in "first clip.mp4" exercises escaping in network paths, and the .avi is
            // the item that the web service converts.
            Files = new[] { "first clip.mp4", "second.avi", "third.mp4" }.Select(x => Path.Combine(Folder, x)).ToArray();
            foreach (var file in Files)
            {
                // Four seconds at 10 frames a second gives 40 frames of 160x120 in MPEG-4 part 2;
                // Run asserts exit code 0, so a missing ffmpeg fails the fixture.
                Run("ffmpeg", $"-loglevel error -f lavfi -i testsrc=duration=4:size=160x120:rate=10 -c:v mpeg4 \"{file}\"");
            }

            Tracks = Files.Select(x => new TrackViewModel(x)).ToArray();
            _webServer.Start(NetworkHelper.GetVideoChromeAddress());
        }

        public string Folder { get; }
        public string[] Files { get; }
        public TrackViewModel[] Tracks { get; }

        /// <summary>
        /// As the window's UpdatePlaylist does.
        /// </summary>
        internal List<PlaylistItem> UpdatePlaylist()
        {
            var items = Tracks.Select(x => new PlaylistItem(x.NetworkPath, x.FilePath)).ToList();
            ChromecastManager.Instance.UpdatePlayList(new Playlist(items));
            return items;
        }

        public static string Run(string fileName, string arguments)
        {
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // pipe; a nonzero exit code fails the calling test.
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }

        public static HttpWebResponse Get(string url, long rangeStart = -1, long rangeEnd = -1)
        {
            var request = WebRequest.CreateHttp(url);
            // A negative start means no Range header; AddRange takes an inclusive end, so 100 and
            // 199 ask for 100 bytes.
            if (rangeStart >= 0)
            {
                request.AddRange(rangeStart, rangeEnd);
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // Error statuses such as 404 raise WebException, so the response is taken from it
                // for tests to check its status; a failure with no response gives null.
                return (HttpWebResponse)e.Response;
            }
        }

        public static byte[] ReadAll(HttpWebResponse response)
        {
            // The response is disposed here, so callers hand it over and must not use it
            // afterwards.
            using (response)
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }

        public void Dispose()
        {
            _webServer.Stop();
            // Stops any conversion that requests started before the clip folder is deleted.
            ConversionManager.Instance.StopConversion();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }
}
