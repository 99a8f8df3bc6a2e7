using System;
using System.Windows;
using VideoChrome.Utilities;

namespace VideoChrome
{
    /// <summary>
    /// Shows when the trial began and the days left, or that it has expired. Continue gives true only
    /// while the trial lasts; closed any other way, the dialog gives false.
    /// </summary>
    partial class LicensingWindow : Window
    {
        public LicensingWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            var trialStart = Licensing.GetTrialStart();
            var daysLeft = Licensing.TrialDays - (DateTime.UtcNow - trialStart).Days;
            TrialTextBlock.Text = Licensing.IsLicenseExpired()
                ? "The trial has expired."
                : $"The trial began on {trialStart.ToLocalTime():d}: {daysLeft} days left.";
        }

        private void OnContinueButtonClick(object sender, RoutedEventArgs e)
        {
            DialogResult = !Licensing.IsLicenseExpired();
        }
    }
}
