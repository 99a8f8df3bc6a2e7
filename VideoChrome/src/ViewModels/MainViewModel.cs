/*
 * Holds the state the main window binds to: the tracks, the found devices, the chosen device and
 * playback text. Each setter raises PropertyChanged through SetProperty, so bindings refresh.
 * DropDownButton binds ConnectedDevice.Receiver.FriendlyName and shows its searching text while
 * ConnectedDevice is null.
 */
using System;
using System.Collections.ObjectModel;

namespace VideoChrome.ViewModels
{
    public class MainViewModel : ViewModelBase, IDisposable
    {
        private ConnectedDeviceViewModel _connectedDevice;
        private bool _isSearchingForDevices;
        private bool _isPlaying;
        private string _videoTime;
        private string _videoLength;

        public ObservableCollection<TrackViewModel> Tracks { get; } = new ObservableCollection<TrackViewModel>();

        public ObservableCollection<ConnectedDeviceViewModel> ConnectedDevices { get; } = new ObservableCollection<ConnectedDeviceViewModel>();

        public ConnectedDeviceViewModel ConnectedDevice
        {
            get { return _connectedDevice; }
            set { SetProperty(ref _connectedDevice, value); }
        }

        public bool IsSearchingForDevices
        {
            get { return _isSearchingForDevices; }
            set { SetProperty(ref _isSearchingForDevices, value); }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set { SetProperty(ref _isPlaying, value); }
        }

        public string VideoTime
        {
            get { return _videoTime; }
            set { SetProperty(ref _videoTime, value); }
        }

        public string VideoLength
        {
            get { return _videoLength; }
            set { SetProperty(ref _videoLength, value); }
        }

        public void Dispose()
        {
            // Clearing the collections and nulling the device raises change notifications, so
            // bound lists empty and the device button returns to its fallback text.
            Tracks.Clear();
            ConnectedDevices.Clear();
            ConnectedDevice = null;
        }
    }
}
