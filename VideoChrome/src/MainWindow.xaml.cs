/*
 * Runs the main player window: it keeps a list of local video tracks, hands them to
 * ChromecastManager as a playlist, and copies the device's playback state back into MainViewModel
 * and the sliders. Window_Loaded starts three background loops: device discovery every 5 s, the
 * Topshelf-hosted web server, and a player-state poll every 2 s. The poll and a per-track
 * one-second clock loop share _time, _isChangingTime, _isTimerRunning and _timerGeneration, and
 * they post UI work through the Dispatcher captured on the UI thread. Button, slider and menu
 * handlers send commands to ChromecastManager and set track flags (IsPlaying, IsPaused, IsLoading)
 * ahead of the next poll, which then brings them back in line with the device.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using GoogleCast;
using GoogleCast.Models.Media;
using Microsoft.Win32;
using Nancy;
using Nancy.Owin;
using Owin;
using Topshelf;
using Topshelf.Runtime;
using VideoChrome.Chromecast;
using VideoChrome.Control;
using VideoChrome.Utilities;
using VideoChrome.ViewModels;
using VideoChrome.WebService;
using WindowsFirewallHelper;

namespace VideoChrome
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    partial class MainWindow : Window
    {
        private ChromiumWebBrowser _chromeBrowser;

        /// <summary>
        /// Used together with ShowWindow to hide the console window that AllocConsole creates
        /// during Window_Loaded.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("Kernel32")]
        public static extern void AllocConsole();

        /// <summary>
        /// Win32 ShowWindow command values: hide the window, or show it in its current size and
        /// position.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        /// <summary>
        /// True while an UpdateTimeThread loop may keep ticking. StartTimer sets it. StopTimer
        /// clears it, and the current loop also clears it when it reaches the end of the video.
        /// </summary>
        private bool _isTimerRunning = false;
        /// <summary>
        /// Set while the user is dragging the position slider or has just released it. While it is
        /// set, the poll skips drift correction and timer control, and the clock loop skips slider
        /// and label updates, so the user's chosen position is not overwritten.
        /// </summary>
        private volatile bool _isChangingTime;
        private DispatcherTimer _licensingTimer;
        /// <summary>
        /// Local playback position in seconds. The clock loop advances it, the poll pulls it toward
        /// the device's CurrentTime, and seek, stop and item change set it directly. It is written
        /// from both pool threads and the UI thread.
        /// </summary>
        private volatile float _time = 0;
        /// <summary>
        /// Raised by each StartTimer call. Each clock loop keeps the value it was started with and
        /// exits once the two differ.
        /// </summary>
        private volatile int _timerGeneration;
        private ListViewDragDropManager<TrackViewModel> _listViewDragDropManager;
        /// <summary>
        /// Handles to the three background loops started at load. They are kept but not awaited in
        /// this class.
        /// </summary>
        private Task _searchConnectedDevice;
        private Task _startWebService;
        private Task _updatePlayerState;

        /// <summary>
        /// Any add or remove in Tracks pushes the whole playlist again through UpdatePlaylist. This
        /// DispatcherTimer overload starts ticking at once, every 30 minutes, on the UI dispatcher.
        /// The volume timer is only configured here and is started when the volume slider is
        /// released.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
            MainViewModel.Tracks.CollectionChanged += OnTrackViewModelsCollectionChanged;
            _licensingTimer = new DispatcherTimer(TimeSpan.FromMinutes(30), DispatcherPriority.Background, LicensingTimerTick, Dispatcher.CurrentDispatcher);

            _volumeSyncTimer = new System.Windows.Forms.Timer();
            _volumeSyncTimer.Interval = 2000;
            _volumeSyncTimer.Tick += VolumeSyncTimerTick;
        }

        /// <summary>
        /// Works as a one-shot timer: 2 s after the last volume-slider release it allows the poll
        /// to copy the device volume into the slider, then stops itself so it does not fire again.
        /// </summary>
        private void VolumeSyncTimerTick(object sender, EventArgs e)
        {
            _hasChangedVolume = true;
            _volumeSyncTimer.Stop();
        }

        private void OnTrackViewModelsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdatePlaylist();
        }

        /// <summary>
        /// Casts DataContext on every access, so it returns null if DataContext ever holds
        /// something other than a MainViewModel.
        /// </summary>
        private MainViewModel MainViewModel { get { return (DataContext as MainViewModel); } }

        /// <summary>
        /// Startup order matters. The license check comes first, and declining its dialog exits the
        /// process before anything else starts. After that come a hidden console, the firewall
        /// check and the background loops. The dispatcher is captured here, on the UI thread, so
        /// the loops can post work back to it.
        /// </summary>
        private async void Window_Loaded(object obj, RoutedEventArgs e)
        {
            _listViewDragDropManager = new ListViewDragDropManager<TrackViewModel>(TracksListView);
            VideoHelper.Init();

            if (Licensing.IsLicenseExpired())
            {
                var licensingWindow = new LicensingWindow(this);
                var dialogResult = licensingWindow.ShowDialog();
                if (dialogResult != true)
                {
                    Environment.Exit(0);
                }
            }


            AllocConsole();
            var handle = GetConsoleWindow();

            // Hide
            ShowWindow(handle, SW_HIDE);

            // The result is ignored, so startup continues whether or not the firewall rule exists.
            CreateRuleIfNecessary();

            // Add Host Manager
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Each loop runs on a thread-pool thread. The discovery loop never returns, and
            // HostFactory.Run blocks its thread for as long as the host runs.
            _searchConnectedDevice = Task.Factory.StartNew(() => SearchConnectedDevice(dispatcher));
            _startWebService = Task.Factory.StartNew(() => StartTopshelf());
            _updatePlayerState = Task.Factory.StartNew(() => UpdatePlayerState(dispatcher));

            // Subscribed after the loops start, so item-change events from ChromecastManager
            // update the selection and length label from here on.
            ChromecastManager.Instance.OnPlayedItemChanged += OnPlayedItemChanged;
        }

        /// <summary>
        /// Matches the device's ContentId against each track's NetworkPath, and ignores null or
        /// unmatched media. For a match it shows the length, resets the local clock to zero for the
        /// new item, selects the track and clears IsLoading on every other track. Example: a
        /// Duration of 3725 s is shown as "01:02:05".
        /// </summary>
        private void OnPlayedItemChanged(object sender, MediaEventArgs e)
        {
            var mediaNetworkPath = e.MediaStatus?.Media?.ContentId;
            var track = MainViewModel.Tracks.FirstOrDefault(x => x.NetworkPath == mediaNetworkPath);
            if (track != null)
            {
                var info = VideoHelper.GetVideoInfo(track.NetworkPath);
                var time = TimeSpan.FromSeconds(info.Duration);
                MainViewModel.VideoLength = time.ToString(@"hh\:mm\:ss");
                _time = 0;
                TracksListView.SelectedItem = track;
                foreach (var t in MainViewModel.Tracks)
                {
                    if (t != track)
                    {
                        t.IsLoading = false;
                    }
                }
            }
        }

        /// <summary>
        /// Discovery loop that never ends, checked every 5 s. A scan starts only when none is
        /// already in progress. While no device is connected, the UI is marked as searching.
        /// FindReceivers is not awaited. Its continuation posts the results to the UI thread, adds
        /// only receivers whose Id is not yet listed so repeated scans don't create duplicates, and
        /// clears the searching flag.
        /// </summary>
        private void SearchConnectedDevice(Dispatcher dispatcher)
        {
            while (true)
            {
                if (!ChromecastManager.Instance.IsSearchingForDevices())
                {
                    if (!ChromecastManager.Instance.IsConnectedToDevice())
                    {
                        // Invoke blocks until the UI thread has applied the change, so the
                        // searching state is shown before the scan starts.
                        dispatcher.Invoke(() =>
                        {
                            MainViewModel.ConnectedDevice = null;
                            MainViewModel.IsSearchingForDevices = true;
                        });
                    }

                    Task<List<IReceiver>> task = ChromecastManager.Instance.FindReceivers();
                    task.ContinueWith(t => dispatcher.BeginInvoke(new Action(() =>
                    {
                        var result = t.Result;
                        foreach (var receiver in result)
                        {
                            if (!MainViewModel.ConnectedDevices.Any(x => x.Receiver.Id == receiver.Id))
                            {
                                MainViewModel.ConnectedDevices.Add(new ConnectedDeviceViewModel(receiver));
                            }
                        }

                        // When still not connected, the first entry in ConnectedDevices is picked.
                        // That is the earliest device listed, not necessarily one found in this
                        // scan. It is marked selected and set as the device in both
                        // ChromecastManager and the view model.
                        if (MainViewModel.ConnectedDevices.Count > 0 && !ChromecastManager.Instance.IsConnectedToDevice())
                        {
                            ConnectedDeviceViewModel firstDevice = MainViewModel.ConnectedDevices.First();
                            firstDevice.IsSelected = true;
                            ChromecastManager.Instance.ConnectedDevice = firstDevice.Receiver;
                            MainViewModel.ConnectedDevice = MainViewModel.ConnectedDevices.First();
                        }

                        MainViewModel.IsSearchingForDevices = false;
                    })));
                }

                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Polls the device every 2 s and brings track flags, the local clock, the timer and the
        /// volume slider in line with it. All of this work runs on the UI thread.
        /// </summary>
        private async Task UpdatePlayerState(Dispatcher dispatcher)
        {
            while (true)
            {
                // Awaiting the DispatcherOperation waits until the posted action has run, so the
                // next poll is queued only after this one finishes and polls never pile up.
                await dispatcher.BeginInvoke(new Action(async () =>
                {
                    var currentMedia = ChromecastManager.Instance.GetCurrentMediaPlaying();
                    var mediaNetworkPath = currentMedia?.Media?.ContentId;
                    if (!string.IsNullOrEmpty(mediaNetworkPath))
                    {
                        var associatedTrack = MainViewModel.Tracks.FirstOrDefault(x => x.NetworkPath == mediaNetworkPath);
                        if (associatedTrack != null)
                        {
                            var info = VideoHelper.GetVideoInfo(associatedTrack.NetworkPath);

                            foreach (var track in MainViewModel.Tracks)
                            {
                                if (track != associatedTrack)
                                {
                                    track.IsPlaying = false;
                                    track.IsLoading = false;
                                }
                            }

                            // A Duration of zero skips clock sync and timer control but still
                            // updates the playing and paused flags below.
                            if (!_isChangingTime && info.Duration != 0)
                            {
                                // Example: device at 100.0 and local at 97.0 gives a difference of
                                // 3, which is over 2, so the clock snaps to 100. Device at 100.0
                                // and local at 99.0 gives 1, so the clock moves a quarter of the
                                // way, to 99.25. A difference within 0.5 s is left alone, so small
                                // offsets from polling don't make the one-second clock jump.
                                var timeDifference = (float)currentMedia.CurrentTime - _time;

                                if (Math.Abs(timeDifference) > 2f)
                                {
                                    _time = _time + timeDifference;
                                }
                                else if (Math.Abs(timeDifference) > 0.5F)
                                {
                                    _time = _time + timeDifference / 4;
                                }

                                // PLAYING starts the clock loop, and StartTimer does nothing if
                                // one is already running. BUFFERING and IDLE stop it. Any other
                                // state leaves the timer as it is.
                                if (currentMedia.PlayerState == "PLAYING")
                                {
                                    StartTimer(associatedTrack);

                                    var currentVolume = ChromecastManager.Instance.GetCurrentVolume();
                                    // The slider is only pulled from the device when
                                    // _hasChangedVolume is set. _volumeSyncTimer sets it 2 s after
                                    // the user releases the volume slider, so a stale device value
                                    // cannot drag the slider back meanwhile.
                                    if (_currentVolume != currentVolume && _hasChangedVolume)
                                    {
                                        _currentVolume = currentVolume;

                                        // The device volume is scaled by 100 to fit the slider:
                                        // 0.35 becomes 35.
                                        var sliderValue = currentVolume * 100;
                                        VolumeSlider.Value = sliderValue;
                                        _hasChangedVolume = false;
                                    }
                                }
                                else if (currentMedia.PlayerState == "BUFFERING" || currentMedia.PlayerState == "IDLE")
                                {
                                    StopTimer();
                                }
                            }

                            associatedTrack.IsPlaying = !ChromecastManager.Instance.IsPaused();
                            associatedTrack.IsPaused = ChromecastManager.Instance.IsPaused();
                            associatedTrack.IsLoading = false;

                            // The overall IsPlaying is updated only when the playing track is the
                            // selected one, so selecting another track keeps showing that track's
                            // own state.
                            var selectedTrack = TracksListView.SelectedItem;
                            if (associatedTrack == selectedTrack)
                            {
                                MainViewModel.IsPlaying = !ChromecastManager.Instance.IsPaused();
                            }
                        }
                    }
                    else
                    {
                        // With no media reported, every track and the view model are marked not
                        // playing. IsPaused flags are left as they are.
                        foreach (var track in MainViewModel.Tracks)
                        {
                            track.IsPlaying = false;
                        }

                        MainViewModel.IsPlaying = false;
                    }
                }));

                // Blocks this pool thread for 2 s between polls.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Configures the Topshelf host for WebServer at the VideoChrome address, with start and
        /// stop hooks, and runs it. HostFactory.Run blocks the calling pool thread until the host
        /// stops. Inside the configurator it also writes settings.js to the working directory,
        /// holding the web address and local IP as JavaScript variables.
        /// </summary>
        private static void StartTopshelf()
        {
            var localIpAddress = NetworkHelper.GetLocalIPAddress();
            var address = NetworkHelper.GetVideoChromeAddress();

            HostFactory.Run(x =>
            {
                x.Service<WebServer>(s =>
                {
                    s.ConstructUsing(name => new WebServer());
                    s.WhenStarted(tc => tc.Start(address));
                    s.WhenStopped(tc => tc.Stop());
                });

                x.RunAsLocalSystem();

                x.SetDescription($"Windows Service using Topshelf. Go to {address}");
                x.SetDisplayName("Self Host Web API");
                x.SetServiceName("WebServiceHost");

                var scriptContent = $@"
var webAddress = '{address}';
var localIpAddress = '{localIpAddress}';
";
                // Only a denied-access error is swallowed, leaving any existing settings.js in
                // place. Other IO exceptions are not caught here.
                try
                {
                    File.WriteAllText("settings.js", scriptContent);
                }
                catch (UnauthorizedAccessException)
                {
                }
            });
        }

        private void EmbedChromeBrowser()
        {
            var settings = new CefSettings();

            //Initialize cef with the provided settings
            Cef.Initialize(settings);

            _chromeBrowser = new ChromiumWebBrowser();
            _chromeBrowser.Address = "http://192.168.0.102:8080/index.html";
            var browserSettings = new BrowserSettings()
            {
                FileAccessFromFileUrls = CefState.Enabled,
                UniversalAccessFromFileUrls = CefState.Enabled,
                WebSecurity = CefState.Disabled,
            };
            _chromeBrowser.BrowserSettings = browserSettings;
        }

        /// <summary>
        /// Looks for a firewall rule named VideoChrome whose local ports include
        /// NetworkHelper.Port. If none exists, it starts the VideoChrome console through
        /// NetworkHelper and returns that call's result. Otherwise it returns true.
        /// </summary>
        private static bool CreateRuleIfNecessary()
        {
            var firewallManager = FirewallManager.Instance;
            if (!firewallManager.Rules.Any(x => x.Name == "VideoChrome" && x.LocalPorts.ToList().Contains(NetworkHelper.Port)))
            {
                return NetworkHelper.StartVideoChromeConsole();
            }

            return true;
        }

        /// <summary>
        /// Shutdown runs in this order: stop ChromecastManager, raise
        /// AssetsController.IsShuttingDown, stop conversion, pause 300 ms on the UI thread, then
        /// dispose the view model.
        /// </summary>
        private async void Window_Closed(object sender, EventArgs e)
        {
            ChromecastManager.Instance.Shutdown();
            AssetsController.IsShuttingDown = true;
            ConversionManager.Instance.StopConversion();
            Thread.Sleep(300);
            MainViewModel.Dispose();
        }

        /// <summary>
        /// Handles three cases for the selected track. A playing track is paused. If the device
        /// already holds the track's media and is paused, it resumes. Otherwise the track is marked
        /// loading and its media is loaded. With no selection, the first track is selected and
        /// loaded. With an empty list nothing happens.
        /// </summary>
        private async void OnPlayPauseButtonClick(object sender, RoutedEventArgs e)
        {
            // With _currentVolume no longer matching and _hasChangedVolume set, the next PLAYING
            // poll copies the device volume into the slider.
            _currentVolume = -1;
            _hasChangedVolume = true;

            var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
            if (selectedTrack != null)
            {
                if (selectedTrack.IsPlaying && MainViewModel.IsPlaying)
                {
                    await ChromecastManager.Instance.Pause();
                    MainViewModel.IsPlaying = false;
                    selectedTrack.IsPaused = true;
                    StopTimer();
                }
                else
                {
                    if (ChromecastManager.Instance.IsMediaLoaded(selectedTrack.NetworkPath) && ChromecastManager.Instance.IsPaused())
                    {
                        await ChromecastManager.Instance.Play();
                        StartTimer(selectedTrack);
                    }
                    else
                    {
                        LoadTrack(selectedTrack);
                        await ChromecastManager.Instance.LoadMedia(new PlaylistItem(selectedTrack.NetworkPath, selectedTrack.FilePath));
                    }
                }
            }
            else
            {
                var firstTrack = MainViewModel.Tracks.FirstOrDefault();
                if (firstTrack != null)
                {
                    TracksListView.SelectedItem = firstTrack;
                    LoadTrack(firstTrack);
                    await ChromecastManager.Instance.LoadMedia(new PlaylistItem(firstTrack.NetworkPath, firstTrack.FilePath));
                }
            }
        }

        /// <summary>
        /// Clears the paused and loading flags on every track, then marks only trackToLoad as
        /// loading. The poll or OnPlayedItemChanged clears that flag once the device reports the
        /// item.
        /// </summary>
        private void LoadTrack(TrackViewModel trackToLoad)
        {
            foreach (var track in MainViewModel.Tracks)
                track.IsPaused = false;
            foreach (var track in MainViewModel.Tracks)
                track.IsLoading = false;

            trackToLoad.IsLoading = true;
        }

        /// <summary>
        /// _isTimerRunning guards against a second ticking loop. StopTimer only clears the flag; a
        /// loop still sleeping when a new one starts exits because its generation is no longer
        /// current.
        /// </summary>
        private void StartTimer(TrackViewModel trackToPlay)
        {
            if (_isTimerRunning)
                return;
            _isTimerRunning = true;
            // Pre-increment, so the new loop holds the newest value.
            var generation = ++_timerGeneration;
            // StartTimer is reached from the poll's dispatched action and from UI handlers, so
            // this is the UI dispatcher, and the loop posts its slider updates to it.
            var dispatcher = Dispatcher.CurrentDispatcher;
            Task.Factory.StartNew(() => UpdateTimeThread(dispatcher, trackToPlay, generation));
        }

        private void StopTimer()
        {
            _isTimerRunning = false;
        }

        private async Task UpdateTimeThread(Dispatcher dispatcher, TrackViewModel trackToPlay, int generation)
        {
            // The duration is read once per loop, so it stays the bound for that loop even after a
            // seek.
            var videoInfo = VideoHelper.GetVideoInfo(trackToPlay.NetworkPath);
            // The local clock advances one second per pass and stops at the duration. The sync in
            // UpdatePlayerState corrects drift. At the end the flag is cleared, so the next item's
            // PLAYING poll starts a new loop.
            while (_isTimerRunning && generation == _timerGeneration && _time < videoInfo.Duration)
            {
                await dispatcher.BeginInvoke(new Action(() =>
                {
                    // While the user is dragging, the tick moves neither the slider nor the label,
                    // but _time still advances below.
                    if (_isChangingTime)
                        return;

                    // Example: _time of 45 on a 180 s video puts the slider at 25.
                    var percent = (_time / videoInfo.Duration) * 100;
                    PlayerSlider.Value = percent;
                    SetVideoTime(_time);
                }));
                await Task.Delay(1000);
                _time++;
            }

            // Only the current loop clears the flag, so an outdated loop that is exiting cannot
            // stop its replacement.
            if (generation == _timerGeneration)
                _isTimerRunning = false;
        }

        /// <summary>
        /// Uses the WinForms file dialog with multi-select. Its filter lists the same three
        /// extensions IsValidFile accepts. Cancelling adds nothing.
        /// </summary>
        private void OnAddFileButtonClick(object sender, RoutedEventArgs e)
        {
            var openDialog = new System.Windows.Forms.OpenFileDialog();
            openDialog.Filter = "Media Files|*.mp4;*.mkv;*.avi";
            openDialog.Title = "Select a Media File";
            openDialog.Multiselect = true;
            if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var fileNames = openDialog.FileNames;
                OpenFiles(fileNames.ToList());
            }
        }

        /// <summary>
        /// Each Add raises CollectionChanged, so UpdatePlaylist runs once per file and once more at
        /// the end.
        /// </summary>
        private void OpenFiles(List<string> files)
        {
            foreach (var fileName in files)
            {
                MainViewModel.Tracks.Add(new TrackViewModel(fileName));
            }

            UpdatePlaylist();
        }

        /// <summary>
        /// Rebuilds the full playlist from Tracks in its current order and replaces the one held by
        /// ChromecastManager.
        /// </summary>
        private void UpdatePlaylist()
        {
            var playList = new Playlist(new List<PlaylistItem>(MainViewModel.Tracks.Select(x => new PlaylistItem(x.NetworkPath, x.FilePath))));
            ChromecastManager.Instance.UpdatePlayList(playList);
        }

        /// <summary>
        /// Flags are cleared, the clock is stopped and _time is reset before the device stop is
        /// awaited, so the UI shows the stop while the device call is still pending.
        /// </summary>
        private async void OnStopButtonClick(object sender, RoutedEventArgs e)
        {
            var playedPauseTracks = MainViewModel.Tracks.Where(x => x.IsPlaying || x.IsPaused);
            foreach (var playedPauseTrack in playedPauseTracks)
            {
                playedPauseTrack.IsPlaying = playedPauseTrack.IsPaused = false;
            }

            StopTimer();
            _time = 0;
            await ChromecastManager.Instance.Stop();
        }

        /// <summary>
        /// A double-click loads the selected track. Any mouse-down in the grid, single or double,
        /// clears _isChangingTime.
        /// </summary>
        private async void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
                if (selectedTrack != null)
                {
                    LoadTrack(selectedTrack);
                    // The clock stops before loading, and the next PLAYING poll starts it again
                    // for the new item.
                    StopTimer();
                    await ChromecastManager.Instance.LoadMedia(new PlaylistItem(selectedTrack.NetworkPath, selectedTrack.FilePath));
                    _currentVolume = -1;
                    _hasChangedVolume = true;
                }
            }

            _isChangingTime = false;
        }

        /// <summary>
        /// Converts the slider percentage into seconds: 40 on a 300 s video gives 120 s. _time is
        /// set before the seek so the clock resumes from there. _isChangingTime stays set until 2 s
        /// after the seek call returns, so the poll's drift correction does not pull the clock back
        /// to a position from before the seek.
        /// </summary>
        private async void PlayerSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isChangingTime = true;
            var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
            if (selectedTrack != null)
            {
                var videoInfo = VideoHelper.GetVideoInfo(selectedTrack.NetworkPath);
                var seconds = PlayerSlider.Value * 0.01 * videoInfo.Duration;
                videoInfo.StartTime = (float)seconds;
                _time = (float)seconds;
                videoInfo.IsSeeking = true;
                await ChromecastManager.Instance.Seek(seconds);
            }

            await Task.Delay(2000);
            _isChangingTime = false;
        }

        /// <summary>
        /// SelectedItems is copied to a list first, because removing from Tracks changes
        /// SelectedItems during the loop. Removing a playing track also stops the device, without
        /// awaiting it, and stops the clock.
        /// </summary>
        private void OnDeleteItemMenuClick(object sender, RoutedEventArgs e)
        {
            foreach (var selectedTrack in TracksListView.SelectedItems.Cast<object>().ToList())
            {
                var itemToRemove = selectedTrack as TrackViewModel;
                if (itemToRemove.IsPlaying)
                {
                    ChromecastManager.Instance.Stop();
                    StopTimer();
                }

                MainViewModel.Tracks.Remove(itemToRemove);
            }

            // Each Remove has already triggered UpdatePlaylist through CollectionChanged. This
            // runs it once more after the loop.
            UpdatePlaylist();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
            if (selectedTrack != null)
            {
                Clipboard.SetText(selectedTrack.NetworkPath);
            }
        }

        /// <summary>
        /// Opens a modal VideoInfo window bound to the selected track.
        /// </summary>
        private void OnGetVideoInfoMenuClick(object sender, RoutedEventArgs e)
        {
            var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
            if (selectedTrack != null)
            {
                var trackInfo = new VideoInfo(this);
                trackInfo.DataContext = selectedTrack;
                trackInfo.ShowDialog();
            }
        }

        /// <summary>
        /// _currentVolume is the last device volume copied into the slider. _hasChangedVolume
        /// decides whether the poll may copy it again.
        /// </summary>
        private double _currentVolume = 0;
        private volatile bool _hasChangedVolume = false;
        private System.Windows.Forms.Timer _volumeSyncTimer;

        /// <summary>
        /// Sends the slider value divided by 100 as the device volume (35 becomes 0.35), but only
        /// when the device reports current media. Restarting the timer on every release moves the
        /// sync to 2 s after the most recent release.
        /// </summary>
        private void VolumeSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var currentMedia = ChromecastManager.Instance.GetCurrentMediaPlaying();
            if (currentMedia != null)
            {
                var volume = (float)(VolumeSlider.Value * 0.01);
                ChromecastManager.Instance.SetVolume(volume);
                _volumeSyncTimer.Stop();
                _volumeSyncTimer.Start();
            }
        }

        /// <summary>
        /// Drops the fractional part: 125.7 s is shown as "00:02:05".
        /// </summary>
        private void SetVideoTime(float seconds)
        {
            var time = TimeSpan.FromSeconds(seconds);
            MainViewModel.VideoTime = time.ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Freezes the clock while dragging. The running loop exits at its next check, and the poll
        /// will not restart it until _isChangingTime clears.
        /// </summary>
        private void PlayerSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isChangingTime = true;
            StopTimer();
        }

        /// <summary>
        /// Updates the time label to match the slider, both while the user drags and when the clock
        /// loop moves it. It uses the first track flagged IsPlaying: 50 on a 600 s video shows
        /// "00:05:00".
        /// </summary>
        private void PlayerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var playingTrack = MainViewModel.Tracks.FirstOrDefault(x => x.IsPlaying);
            if (playingTrack != null)
            {
                var mediaInfo = VideoHelper.GetVideoInfo(playingTrack.NetworkPath);
                var percentageValue = (float)(PlayerSlider.Value * 0.01);
                SetVideoTime(percentageValue * mediaInfo.Duration);
            }
        }

        private void OnLicensingButtonClick(object sender, RoutedEventArgs e)
        {
            var licensingWindow = new LicensingWindow(this);
            licensingWindow.ShowDialog();
        }

        private void OnAboutButtonClick(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow(this);
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Records the current time through Licensing, then repeats the startup expiry check.
        /// Declining the dialog exits the process.
        /// </summary>
        private void LicensingTimerTick(object sender, EventArgs e)
        {
            Licensing.UpdateLastTime();
            if (Licensing.IsLicenseExpired())
            {
                var licensingWindow = new LicensingWindow(this);
                var dialogResult = licensingWindow.ShowDialog();
                if (dialogResult != true)
                {
                    Environment.Exit(0);
                }
            }
        }

        private void OnOpenFileLocationMenuClick(object sender, RoutedEventArgs e)
        {
            var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
            if (selectedTrack != null)
            {
                // The explorer /select argument opens the containing folder with the file
                // highlighted. The path is quoted so spaces survive.
                var pathToOpen = "/select, \"" + selectedTrack.FilePath + "\"";
                Process.Start("explorer.exe", pathToOpen);
            }
        }

        /// <summary>
        /// Marks the previous track as loading, wrapping from the first track to the last: with 5
        /// tracks, index 0 becomes 4. The device chooses the item itself. With nothing playing, no
        /// flag is set but the command is still sent.
        /// </summary>
        private async void OnPreviousButtonClick(object sender, RoutedEventArgs e)
        {
            var playingTrack = MainViewModel.Tracks.FirstOrDefault(x => x.IsPlaying);
            if (playingTrack != null)
            {
                var index = MainViewModel.Tracks.IndexOf(playingTrack);
                index--;
                if (index < 0)
                {
                    index = MainViewModel.Tracks.Count - 1;
                }
                var previousTrack = MainViewModel.Tracks[index];
                previousTrack.IsLoading = true;
            }

            StopTimer();
            await ChromecastManager.Instance.PlayPreviousItemInPlaylist();
        }

        /// <summary>
        /// Marks the next track as loading, wrapping from the last track to the first: with 5
        /// tracks, index 4 becomes 0. The device chooses the item itself through
        /// PlayNextItemInPlaylist.
        /// </summary>
        private async void OnNextButtonClick(object sender, RoutedEventArgs e)
        {
            var playingTrack = MainViewModel.Tracks.FirstOrDefault(x => x.IsPlaying);
            if (playingTrack != null)
            {
                var index = MainViewModel.Tracks.IndexOf(playingTrack);
                index++;
                if (index == MainViewModel.Tracks.Count)
                {
                    index = 0;
                }
                var nextTrack = MainViewModel.Tracks[index];
                nextTrack.IsLoading = true;
            }

            StopTimer();
            await ChromecastManager.Instance.PlayNextItemInPlaylist();
        }

        /// <summary>
        /// Makes the view model's overall IsPlaying follow whichever track is now selected.
        /// </summary>
        private void TracksListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedTrack = TracksListView.SelectedItem as TrackViewModel;
            if (selectedTrack != null)
            {
                MainViewModel.IsPlaying = selectedTrack.IsPlaying;
            }
        }

        /// <summary>
        /// The checkbox sets ConversionManager.ForceConversion directly, with no other state kept
        /// here.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ConversionManager.Instance.ForceConversion = false;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ConversionManager.Instance.ForceConversion = true;
        }

        /// <summary>
        /// Space anywhere in the window toggles play and pause. The key event is passed through as
        /// the handler's argument and is not marked handled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                OnPlayPauseButtonClick(sender, e);
            }
        }

        /// <summary>
        /// Exact, case-sensitive extension match, so "clip.MP4" is rejected.
        /// </summary>
        private bool IsValidFile(string file)
        {
            var ext = Path.GetExtension(file);
            return ext == ".mkv" || ext == ".mp4" || ext == ".avi";
        }

        /// <summary>
        /// Accepts only file drops and keeps the files that pass IsValidFile. A drop with no valid
        /// files still calls UpdatePlaylist.
        /// </summary>
        private void TracksListView_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var filteredFiles = files.Where(x => IsValidFile(x)).ToList();
                OpenFiles(filteredFiles);
            }
        }

        /// <summary>
        /// Chooses a device from the context menu. It walks up from the clicked element to its
        /// MenuItem, and if that item's DataContext is a ConnectedDeviceViewModel, sets it as the
        /// connected device in both the view model and ChromecastManager. Clicks outside a device
        /// item change nothing.
        /// </summary>
        private void ContextMenu_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var original = e.OriginalSource as DependencyObject;

            if (original != null)
            {
                var menuItem = FindParent<MenuItem>(original);
                var connectedDeviceViewModel = (menuItem == null) ? null : menuItem.DataContext as ConnectedDeviceViewModel;

                if (connectedDeviceViewModel != null)
                {
                    MainViewModel.ConnectedDevice = connectedDeviceViewModel;
                    ChromecastManager.Instance.ConnectedDevice = connectedDeviceViewModel.Receiver;
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree one recursive call per level and returns the nearest ancestor
        /// of type T, never the child itself, or null once the root is passed.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(child);

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            if (parent != null)
                return parent;
            else
                return FindParent<T>(parentObject);
        }

    }
}
