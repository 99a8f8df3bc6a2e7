/*
 * Shows the running assembly's version after the program name; Owner ties this dialog to the
 * calling window.
 */
using System.Reflection;
using System.Windows;

namespace VideoChrome
{
    partial class AboutWindow : Window
    {
        public AboutWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            VersionTextBlock.Text = "VideoChrome " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
