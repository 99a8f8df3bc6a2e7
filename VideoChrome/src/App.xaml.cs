/*
 * At startup, creates the main window and shows it.
 */
using System.Windows;

namespace VideoChrome
{
    partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }
    }
}
