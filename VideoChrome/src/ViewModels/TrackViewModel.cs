/*
 * One playlist row: the local file, the address the device fetches it from, and flags for the
 * row's playback state.
 */
using System.IO;
using VideoChrome.WebService;

namespace VideoChrome.ViewModels
{
    public class TrackViewModel : ViewModelBase
    {
        private bool _isPlaying;
        private bool _isPaused;
        private bool _isLoading;

        public TrackViewModel(string filePath)
        {
            FilePath = filePath;
            // Built once from the file name alone and the address found now, so files of the same
            // name in different folders share one network path. For example, "My film.mkv" becomes
            // GetVideoChromeAddress() followed by "My%20film.mkv".
            NetworkPath = NetworkHelper.GetNetworkPath(Path.GetFileName(filePath));
        }

        public string FilePath { get; }

        /// <summary>
        /// The web service's address followed by the escaped file name: what the device fetches.
        /// </summary>
        public string NetworkPath { get; }

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set { SetProperty(ref _isPlaying, value); }
        }

        public bool IsPaused
        {
            get { return _isPaused; }
            set { SetProperty(ref _isPaused, value); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
    }
}
