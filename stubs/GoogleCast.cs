// Stand-in for the GoogleCast library, which is not served here, and for the Chromecast device it
// talks to. It keeps the namespaces and member shapes of the library's public API, with only the
// members that ChromecastManager calls, and does the device's part in the process: one receiver for
// each name in GOOGLECAST_RECEIVERS (comma-separated), the player state, a position that advances
// with the clock while playing, the volume, and the fetch of the content id over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GoogleCast.Channels;
using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;

namespace GoogleCast
{
    public interface IReceiver
    {
        string Id { get; }
        string FriendlyName { get; }
    }

    public class Receiver : IReceiver
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    public class DeviceLocator
    {
        public Task<IEnumerable<IReceiver>> FindReceiversAsync()
        {
            var names = Environment.GetEnvironmentVariable("GOOGLECAST_RECEIVERS") ?? "";
            return Task.FromResult<IEnumerable<IReceiver>>(names
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => new Receiver { Id = x.Trim(), FriendlyName = x.Trim() })
                .ToList());
        }
    }

    public class Sender
    {
        private object[] _channels = { new MediaChannel(), new ReceiverChannel() };

        public Task ConnectAsync(IReceiver receiver)
        {
            Disconnect();
            return Task.FromResult(true);
        }

        public Task LaunchAsync(IMediaChannel channel)
        {
            return Task.FromResult(true);
        }

        public void Disconnect()
        {
            GetChannel<IMediaChannel>().StopAsync();
            _channels = new object[] { new MediaChannel(), new ReceiverChannel() };
        }

        public TChannel GetChannel<TChannel>()
        {
            return _channels.OfType<TChannel>().First();
        }
    }
}

namespace GoogleCast.Channels
{
    public interface IMediaChannel
    {
        MediaStatus Status { get; }
        Task<MediaStatus> LoadAsync(MediaInformation media);
        Task<MediaStatus> PlayAsync();
        Task<MediaStatus> PauseAsync();
        Task<MediaStatus> StopAsync();
        Task<MediaStatus> SeekAsync(double seconds);
    }

    public interface IReceiverChannel
    {
        ReceiverStatus Status { get; }
        Task<ReceiverStatus> SetVolumeAsync(float level);
    }

    class MediaChannel : IMediaChannel
    {
        private WebRequest _request;
        private MediaInformation _media;
        private string _playerState;
        private double _position;
        private DateTime _positionTime;

        public MediaStatus Status
        {
            get { return _playerState == null ? null : new MediaStatus { Media = _media, PlayerState = _playerState, CurrentTime = CurrentTime }; }
        }

        private double CurrentTime
        {
            get { return _position + (_playerState == "PLAYING" ? (DateTime.UtcNow - _positionTime).TotalSeconds : 0); }
        }

        /// <summary>
        /// The device fetches the content id and holds the stream open while it plays it; an answer
        /// that is not a success fails the load and leaves nothing playing.
        /// </summary>
        public async Task<MediaStatus> LoadAsync(MediaInformation media)
        {
            await StopAsync();
            var request = WebRequest.Create(media.ContentId);
            try
            {
                await request.GetResponseAsync();
            }
            catch (WebException e)
            {
                e.Response?.Close();
                throw new InvalidOperationException("Load failed", e);
            }

            _request = request;
            _media = media;
            return SetState("PLAYING", 0);
        }

        public Task<MediaStatus> PlayAsync()
        {
            return Task.FromResult(SetState("PLAYING", CurrentTime));
        }

        public Task<MediaStatus> PauseAsync()
        {
            return Task.FromResult(SetState("PAUSED", CurrentTime));
        }

        public Task<MediaStatus> SeekAsync(double seconds)
        {
            return Task.FromResult(SetState(_playerState, seconds));
        }

        public Task<MediaStatus> StopAsync()
        {
            _request?.Abort();
            _request = null;
            _media = null;
            return Task.FromResult(SetState("IDLE", 0));
        }

        private MediaStatus SetState(string playerState, double position)
        {
            _playerState = playerState;
            _position = position;
            _positionTime = DateTime.UtcNow;
            return Status;
        }
    }

    class ReceiverChannel : IReceiverChannel
    {
        public ReceiverStatus Status { get; } = new ReceiverStatus { Volume = new Volume { Level = 1 } };

        public Task<ReceiverStatus> SetVolumeAsync(float level)
        {
            Status.Volume.Level = level;
            return Task.FromResult(Status);
        }
    }
}

namespace GoogleCast.Models.Media
{
    public class MediaInformation
    {
        public string ContentId { get; set; }
    }

    public class MediaStatus
    {
        public MediaInformation Media { get; set; }
        public double CurrentTime { get; set; }
        public string PlayerState { get; set; }
    }
}

namespace GoogleCast.Models.Receiver
{
    public class ReceiverStatus
    {
        public Volume Volume { get; set; }
    }

    public class Volume
    {
        public float? Level { get; set; }
    }
}
