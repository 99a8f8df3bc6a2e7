using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GoogleCast;
using GoogleCast.Channels;
using GoogleCast.Models.Media;
using VideoChrome.Utilities;

namespace VideoChrome.Chromecast
{
    /// <summary>
    /// Finds the devices, holds the connected one and the playlist, and drives playback. With no
    /// device connected, the playback calls do nothing.
    /// </summary>
    class ChromecastManager
    {
        private readonly Sender _sender = new Sender();
        private IReceiver _connectedDevice;
        private Task _connection = Task.FromResult(true);
        private volatile bool _isSearchingForDevices;

        public static ChromecastManager Instance { get; } = new ChromecastManager();

        /// <summary>
        /// Raised on the caller's thread whenever the played content id changes.
        /// </summary>
        public event EventHandler<MediaEventArgs> OnPlayedItemChanged;

        public Playlist Playlist { get; private set; } = new Playlist(new List<PlaylistItem>());

        /// <summary>
        /// Connects to the receiver and launches its default media receiver app.
        /// </summary>
        public IReceiver ConnectedDevice
        {
            set { _connection = Connect(value); }
        }

        private async Task Connect(IReceiver receiver)
        {
            _connectedDevice = null;
            try
            {
                await _sender.ConnectAsync(receiver);
                await _sender.LaunchAsync(_sender.GetChannel<IMediaChannel>());
                _connectedDevice = receiver;
            }
            catch (Exception)
            {
                // Not connected: the window's search connects again.
            }
        }

        public bool IsConnectedToDevice()
        {
            return _connectedDevice != null;
        }

        public bool IsSearchingForDevices()
        {
            return _isSearchingForDevices;
        }

        /// <summary>
        /// A failed search gives an empty list.
        /// </summary>
        public async Task<List<IReceiver>> FindReceivers()
        {
            _isSearchingForDevices = true;
            try
            {
                return (await new DeviceLocator().FindReceiversAsync()).ToList();
            }
            catch (Exception)
            {
                return new List<IReceiver>();
            }
            finally
            {
                _isSearchingForDevices = false;
            }
        }

        public void UpdatePlayList(Playlist playlist)
        {
            Playlist = playlist;
        }

        /// <summary>
        /// A fresh load plays from 0; a load that follows the window's seek keeps the StartTime that
        /// the web service converts from. A load that the device refuses leaves nothing playing.
        /// </summary>
        public async Task LoadMedia(PlaylistItem playlistItem)
        {
            var info = VideoHelper.GetVideoInfo(playlistItem.NetworkPath);
            info.StartTime = info.IsSeeking ? info.StartTime : 0;
            info.IsSeeking = false;

            var previousContentId = GetCurrentMediaPlaying()?.Media?.ContentId;
            try
            {
                await Send(x => x.LoadAsync(new MediaInformation { ContentId = playlistItem.NetworkPath }));
            }
            catch (Exception)
            {
                return;
            }

            var status = GetCurrentMediaPlaying();
            if (status?.Media?.ContentId != previousContentId)
            {
                OnPlayedItemChanged?.Invoke(this, new MediaEventArgs(status));
            }
        }

        public Task Play()
        {
            return Send(x => x.PlayAsync());
        }

        public Task Pause()
        {
            return Send(x => x.PauseAsync());
        }

        public Task Stop()
        {
            return Send(x => x.StopAsync());
        }

        /// <summary>
        /// A converted item is loaded again, so the web service restarts ffmpeg at the StartTime that
        /// the window set; anything else seeks on the device.
        /// </summary>
        public async Task Seek(double seconds)
        {
            var item = GetPlayingItem();
            if (item != null && ConversionManager.Instance.IsConversionNeeded(item.FilePath))
            {
                await LoadMedia(item);
                return;
            }

            await Send(x => x.SeekAsync(seconds));
        }

        public async Task SetVolume(float level)
        {
            await _connection;
            if (IsConnectedToDevice())
            {
                await _sender.GetChannel<IReceiverChannel>().SetVolumeAsync(level);
            }
        }

        /// <summary>
        /// The device's volume, 0..1.
        /// </summary>
        public float GetCurrentVolume()
        {
            return IsConnectedToDevice() ? _sender.GetChannel<IReceiverChannel>().Status?.Volume?.Level ?? 0 : 0;
        }

        public bool IsPaused()
        {
            return GetCurrentMediaPlaying()?.PlayerState == "PAUSED";
        }

        public bool IsMediaLoaded(string networkPath)
        {
            return GetCurrentMediaPlaying()?.Media?.ContentId == networkPath;
        }

        /// <summary>
        /// The device's media status, null when nothing is loaded. The position of a converted item
        /// counts from the StartTime its stream began at.
        /// </summary>
        public MediaStatus GetCurrentMediaPlaying()
        {
            var status = IsConnectedToDevice() ? _sender.GetChannel<IMediaChannel>().Status : null;
            if (status?.Media == null)
            {
                return status;
            }

            return new MediaStatus
            {
                Media = status.Media,
                PlayerState = status.PlayerState,
                CurrentTime = status.CurrentTime + VideoHelper.GetVideoInfo(status.Media.ContentId).StartTime
            };
        }

        public Task PlayNextItemInPlaylist()
        {
            return PlayItemInPlaylist(1);
        }

        public Task PlayPreviousItemInPlaylist()
        {
            return PlayItemInPlaylist(-1);
        }

        /// <summary>
        /// Loads the item that many places from the playing one, wrapping at the ends.
        /// </summary>
        private async Task PlayItemInPlaylist(int step)
        {
            var item = GetPlayingItem();
            if (item == null)
            {
                return;
            }

            var items = Playlist.PlaylistItems;
            await LoadMedia(items[(Playlist.GetIndex(item) + step + items.Count) % items.Count]);
        }

        /// <summary>
        /// Stops playback and lets go of the device.
        /// </summary>
        public void Shutdown()
        {
            Task.Run(() => Stop()).Wait(2000);
            _sender.Disconnect();
            _connectedDevice = null;
        }

        /// <summary>
        /// The playlist item at the network path, or null.
        /// </summary>
        public PlaylistItem GetPlaylistItem(string networkPath)
        {
            var playlist = Playlist;
            var index = playlist.GetIndex(networkPath);
            return index < 0 ? null : playlist.PlaylistItems[index];
        }

        private PlaylistItem GetPlayingItem()
        {
            return GetPlaylistItem(GetCurrentMediaPlaying()?.Media?.ContentId);
        }

        private async Task Send(Func<IMediaChannel, Task> command)
        {
            await _connection;
            if (IsConnectedToDevice())
            {
                await command(_sender.GetChannel<IMediaChannel>());
            }
        }
    }
}
