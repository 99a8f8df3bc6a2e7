using System;
using System.Windows;
using VideoChrome.Utilities;
using VideoChrome.ViewModels;

namespace VideoChrome
{
    /// <summary>
    /// Shows the file path, network path and duration of the TrackViewModel that is its DataContext.
    /// </summary>
    partial class VideoInfo : Window
    {
        public VideoInfo(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var track = (TrackViewModel)DataContext;
            var duration = TimeSpan.FromSeconds(VideoHelper.GetVideoInfo(track.NetworkPath).Duration);
            DurationTextBlock.Text = duration.ToString(@"hh\:mm\:ss");
        }
    }
}
