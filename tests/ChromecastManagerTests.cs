using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VideoChrome.Chromecast;
using VideoChrome.WebService;
using Xunit;

namespace VideoChrome.Tests
{
    [Collection("Service")]
    public class ChromecastManagerTests
    {
        /// <summary>
        /// Shared with every other test in the collection, so a test must undo any change it makes
        /// here, such as added handlers.
        /// </summary>
        private readonly ChromecastManager _manager = ChromecastManager.Instance;
        private readonly List<PlaylistItem> _items;

        public ChromecastManagerTests(Service service)
        {
            // xUnit builds this class anew for each test, so the three-item playlist is rebuilt
            // from the fixture's tracks before every test.
            _items = service.UpdatePlaylist();
        }

        private async Task Connect()
        {
            _manager.ConnectedDevice = (await _manager.FindReceivers()).First();
            await _manager.LoadMedia(_items[0]);
        }

        [Fact]
        public async Task FindsOneReceiverForEachNameInTheSetting()
        {
            // The names come from "Living Room, Bedroom", set by the Service fixture; the space
            // after the comma is trimmed, and the order of the setting is kept.
            Assert.Equal(new[] { "Living Room", "Bedroom" }, (await _manager.FindReceivers()).Select(x => x.FriendlyName));

            Environment.SetEnvironmentVariable("GOOGLECAST_RECEIVERS", null);
            try
            {
                Assert.Empty(await _manager.FindReceivers());
            }
            finally
            {
                // Restored in finally, because Connect takes First() of the receivers and would
                // throw in later tests if the list were left empty.
                Environment.SetEnvironmentVariable("GOOGLECAST_RECEIVERS", "Living Room, Bedroom");
            }
        }

        [Fact]
        public async Task ConnectsAndPlaysAServedItem()
        {
            await Connect();

            Assert.True(_manager.IsConnectedToDevice());
            Assert.Equal("PLAYING", _manager.GetCurrentMediaPlaying().PlayerState);
            Assert.True(_manager.IsMediaLoaded(_items[0].NetworkPath));
        }

        [Fact]
        public async Task PausesAndResumes()
        {
            await Connect();

            await _manager.Pause();
            Assert.True(_manager.IsPaused());

            await _manager.Play();
            Assert.False(_manager.IsPaused());
            Assert.Equal("PLAYING", _manager.GetCurrentMediaPlaying().PlayerState);
        }

        [Fact]
        public async Task SeeksAndThePositionFollows()
        {
            await Connect();

            await _manager.Seek(2.5);

            // Seeking to 2.5 s keeps the state PLAYING, so the position keeps advancing with the
            // clock; the upper bound leaves 0.9 s for the time between the seek and the read.
            Assert.InRange(_manager.GetCurrentMediaPlaying().CurrentTime, 2.5, 3.4);
        }

        [Fact]
        public async Task SetsTheVolumeAndReadsItBack()
        {
            await Connect();

            await _manager.SetVolume(0.35f);

            Assert.Equal(0.35f, _manager.GetCurrentVolume());
        }

        [Fact]
        public async Task NextAndPreviousWrapAroundAndRaisePlayedItemChanged()
        {
            await Connect();
            var played = new List<string>();
            EventHandler<MediaEventArgs> handler = (sender, e) => played.Add(e.MediaStatus.Media.ContentId);
            _manager.OnPlayedItemChanged += handler;
            try
            {
                // Starting from item 0, previous wraps to item 2, then next gives item 0 and next
                // again gives item 1: the order asserted below.
                await _manager.PlayPreviousItemInPlaylist();
                await _manager.PlayNextItemInPlaylist();
                await _manager.PlayNextItemInPlaylist();
            }
            finally
            {
                // Removed in finally, so a failing step does not leave this list subscribed on the
                // shared manager.
                _manager.OnPlayedItemChanged -= handler;
            }

            Assert.Equal(new[] { _items[2], _items[0], _items[1] }.Select(x => x.NetworkPath), played);
        }

        [Fact]
        public async Task Stops()
        {
            await Connect();

            await _manager.Stop();

            // After a stop the status is not null; the state is IDLE.
            Assert.Equal("IDLE", _manager.GetCurrentMediaPlaying().PlayerState);
        }

        [Fact]
        public async Task PathAnsweredWith404LeavesNothingPlaying()
        {
            await Connect();

            // missing.mp4 is not served, so the device's fetch fails after the earlier media was
            // already stopped, and no media is left in the status.
            await _manager.LoadMedia(new PlaylistItem(NetworkHelper.GetVideoChromeAddress() + "missing.mp4", "missing.mp4"));

            Assert.Null(_manager.GetCurrentMediaPlaying().Media);
        }
    }
}
