using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace VideoChrome.Control
{
    /// <summary>
    /// A toggle button that opens its ContextMenu under itself when clicked. It shows the connected
    /// device's name, or that devices are being searched for.
    /// </summary>
    class DropDownButton : ToggleButton
    {
        public DropDownButton()
        {
            SetBinding(ContentProperty, new Binding("ConnectedDevice.Receiver.FriendlyName") { FallbackValue = "Searching for devices..." });
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = PlacementMode.Bottom;
            ContextMenu.Closed += (sender, args) => IsChecked = false;
            ContextMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnMenuItemClick));
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The chosen device is left alone checked.
        /// </summary>
        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in ContextMenu.Items)
            {
                var menuItem = ContextMenu.ItemContainerGenerator.ContainerFromItem(item) as MenuItem;
                menuItem?.SetCurrentValue(MenuItem.IsCheckedProperty, menuItem == e.OriginalSource);
            }
        }
    }
}
