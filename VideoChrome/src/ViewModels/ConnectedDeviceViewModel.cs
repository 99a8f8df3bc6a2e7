/*
 * Wraps one found receiver for the device list, with a selection flag that notifies listeners each
 * time it is set.
 */
using GoogleCast;

namespace VideoChrome.ViewModels
{
    public class ConnectedDeviceViewModel : ViewModelBase
    {
        private bool _isSelected;

        public ConnectedDeviceViewModel(IReceiver receiver)
        {
            Receiver = receiver;
        }

        public IReceiver Receiver { get; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }
    }
}
