/*
 * These tests fetch from the running web server over HTTP, with the shared Service fixture: whole
 * and ranged MP4 answers, conversion of AVI and of forced MP4 to H.264, 404 for an unknown path,
 * the duration from VideoHelper, and a seek that restarts a converted stream. Probe saves an
 * answer to disk and asks ffprobe about its video stream. The constructor puts the fixture's
 * tracks into the manager's playlist before each test.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using VideoChrome.Chromecast;
using VideoChrome.Utilities;
using VideoChrome.WebService;
using Xunit;

namespace VideoChrome.Tests
{
    [Collection("Service")]
    public class WebServiceTests
    {
        private readonly Service _service;

        public WebServiceTests(Service service)
        {
            _service = service;
            _service.UpdatePlaylist();
        }

        private string Probe(string networkPath, string entries)
        {
            // The same answer.mp4 is overwritten on each probe; csv=p=0 prints bare values only,
            // such as "h264".
            var file = Path.Combine(_service.Folder, "answer.mp4");
            File.WriteAllBytes(file, Service.ReadAll(Service.Get(networkPath)));
            return Service.Run("ffprobe", $"-v error -select_streams v -count_packets -show_entries {entries} -of csv=p=0 \"{file}\"");
        }

        [Fact]
        public void Mp4IsServedWholeAndByRange()
        {
            var file = File.ReadAllBytes(_service.Files[0]);
            var networkPath = _service.Tracks[0].NetworkPath;

            Assert.Equal(file, Service.ReadAll(Service.Get(networkPath)));

            var response = Service.Get(networkPath, 100, 199);
            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.Equal($"bytes 100-199/{file.Length}", response.Headers["Content-Range"]);
            // Bytes 100 to 199 of the file are 100 bytes, and Content-Range gives the file's full
            // length after the slash.
            Assert.Equal(file.Skip(100).Take(100), Service.ReadAll(response));
        }

        [Fact]
        public void AviAndForcedMp4AreServedConvertedToH264()
        {
            Assert.Equal("h264", Probe(_service.Tracks[1].NetworkPath, "stream=codec_name"));
            // The third clip, an MP4 holding MPEG-4 part 2 video, is passed through unchanged
            // unless conversion is forced.
            Assert.Equal("mpeg4", Probe(_service.Tracks[2].NetworkPath, "stream=codec_name"));

            ConversionManager.Instance.ForceConversion = true;
            try
            {
                Assert.Equal("h264", Probe(_service.Tracks[2].NetworkPath, "stream=codec_name"));
            }
            finally
            {
                // Reset in finally, because ConversionManager is a shared singleton and later
                // tests expect the third clip unconverted.
                ConversionManager.Instance.ForceConversion = false;
            }
        }

        [Fact]
        public void PathNotInPlaylistGets404()
        {
            var response = Service.Get(NetworkHelper.GetVideoChromeAddress() + "missing.mp4");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public void VideoInfoGivesTheDuration()
        {
            // The clip is 4 seconds long; the comparison allows one decimal place.
            Assert.Equal(4, VideoHelper.GetVideoInfo(_service.Tracks[0].NetworkPath).Duration, 1);
        }

        [Fact]
        public async Task SeekInConvertedItemRestartsStreamAtChosenSecond()
        {
            var manager = ChromecastManager.Instance;
            manager.ConnectedDevice = (await manager.FindReceivers()).First();
            var track = _service.Tracks[1];
            await manager.LoadMedia(new PlaylistItem(track.NetworkPath, track.FilePath));

            // As the window's slider does.
            var info = VideoHelper.GetVideoInfo(track.NetworkPath);
            // StartTime and IsSeeking are set on the video info before Seek, in the order the
            // slider uses.
            info.StartTime = 3;
            info.IsSeeking = true;
            await manager.Seek(3);

            // The upper bound leaves 0.9 s for playback moving on after the seek.
            Assert.InRange(manager.GetCurrentMediaPlaying().CurrentTime, 3, 3.9);
            // A 4-second clip at 10 frames a second, restarted at second 3, leaves one second,
            // which is 10 packets.
            Assert.Equal("10", Probe(track.NetworkPath, "stream=nb_read_packets"));

            await manager.LoadMedia(new PlaylistItem(track.NetworkPath, track.FilePath));
            // Loading the item again starts from 0 rather than keeping the earlier seek.
            Assert.InRange(manager.GetCurrentMediaPlaying().CurrentTime, 0, 0.9);
        }
    }
}
