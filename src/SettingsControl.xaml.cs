/*
 * Settings panel that connects the WPF controls to the plugin instance and polls it for live
 * display. A Background-priority DispatcherTimer runs from Loaded to Unloaded and ticks every 16
 * ms. Each tick raises property-change notices, redraws the monitoring bars, and updates the log
 * and license status text. Button handlers write gains straight into Plugin.CurrentProfile, or
 * apply built-in or JSON presets through Plugin.ApplyPreset once the user confirms. License
 * actions go through Plugin.Gate only when it is a LicenseFeatureGate. Preset listing, loading,
 * export and import all use the SimHub\DrareNexPresets folder under the user's Personal folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DrareNex.SimHubPlugin
{
    public partial class SettingsControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Background priority ranks below input and rendering in WPF, so a busy UI delays ticks
        /// rather than the ticks delaying input.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;

        /// <summary>
        /// The XAML reaches the plugin's live values through this property, because DataContext is
        /// the control itself.
        /// </summary>
        public DrareNexPlugin Plugin { get; }

        /// <summary>
        /// Bindings re-read this only when PropertyChanged names it or sends an empty name. "N0"
        /// adds group separators, e.g. 1234567 gives "1,234,567" under an en-US culture.
        /// </summary>
        public string PacketsSentText => Plugin.PacketsSent.ToString("N0");
        public string VersionText => "Plugin version " + GetVersion();

        /// <summary>
        /// Game name seen on the previous tick. It starts empty, so the first tick that reads a
        /// non-empty CurrentGameName takes the full-refresh branch.
        /// </summary>
        private string _lastGame = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public SettingsControl(DrareNexPlugin plugin)
        {
            Plugin = plugin;
            InitializeComponent();
            // Pointing DataContext at this control lets bindings resolve PacketsSentText,
            // VersionText and Plugin.* paths.
            DataContext = this;

            // ~60 Hz UI refresh timer for the live monitoring bars.
            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _refreshTimer.Tick += RefreshTick;

            // Loaded can fire again if the control is re-added to the visual tree, which restarts
            // the timer and rebuilds both preset lists.
            Loaded += (_, __) =>
            {
                _refreshTimer.Start();
                RefreshPresetButtons();
                RefreshPresetFilesList();
                ApplyMonitoringVisibility();
                // The key box is filled only on load; a null saved key shows as empty.
                LicenseKeyBox.Text = Plugin.Settings.LicenseKey ?? "";
                UpdateLicenseUi();
            };
            Unloaded += (_, __) => { _refreshTimer.Stop(); };

            // Both handlers read Settings.ShowLiveMonitoring, not the checkbox itself, so
            // visibility follows the toggle only if the setting already holds the new value when
            // the event fires.
            ShowMonitoringCheck.Checked   += (_, __) => { ApplyMonitoringVisibility(); SaveGlobalSettings(); };
            ShowMonitoringCheck.Unchecked += (_, __) => { ApplyMonitoringVisibility(); SaveGlobalSettings(); };
        }

        /// <summary>
        /// Returns the plugin assembly's version string, or "?" when the version is null or the
        /// lookup throws.
        /// </summary>
        private static string GetVersion()
        {
            try
            {
                var v = typeof(DrareNexPlugin).Assembly.GetName().Version;
                return v?.ToString() ?? "?";
            }
            catch { return "?"; }
        }

        private void ApplyMonitoringVisibility()
        {
            var show = Plugin.Settings.ShowLiveMonitoring;
            // Collapsed removes the panel from layout, so its grids report zero ActualWidth.
            MonitoringContent.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveGlobalSettings()
        {
            // Save failures are swallowed, so the checkbox handlers never throw and the user sees
            // no error.
            try { Plugin.SaveSettings(); } catch { }
        }

        private void RefreshTick(object sender, EventArgs e)
        {
            // Detect game switch – notify PropertyChanged aggressively
            if (Plugin.CurrentGameName != _lastGame)
            {
                // Recorded before notifying, so this branch runs once per game switch.
                _lastGame = Plugin.CurrentGameName;
                // In WPF an empty property name means all properties changed, so every binding on
                // this control re-reads. The preset buttons are then rebuilt for the new game.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                RefreshPresetButtons();
            }
            else
            {
                // On ordinary ticks only the packet counter is refreshed, which keeps per-tick
                // binding work small.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PacketsSentText)));
            }

            // ----- Live monitoring bars (only when toggled on) -----
            if (!Plugin.Settings.ShowLiveMonitoring)
                return;

            // Each call passes the container grid, the negative and positive rectangles, the
            // label, the value, the full-scale magnitude and a format. For example, lateral
            // velocity fills a half-bar at ±10 m/s.
            UpdateBar(BarLatGrid, BarLatNeg, BarLatPos, LblLat,
                Plugin.LastCarVelLat,  10.0, "+0.00;-0.00;0.00", "m/s");
            UpdateBar(BarVertGrid, BarVertNeg, BarVertPos, LblVert,
                Plugin.LastCarVelVert, 5.0,  "+0.00;-0.00;0.00", "m/s");
            UpdateBar(BarLongGrid, BarLongNeg, BarLongPos, LblLong,
                Plugin.LastCarVelLong, 50.0, "+0.0;-0.0;0.0",     "m/s");
            UpdateBar(BarYawGrid,  BarYawNeg,  BarYawPos,  LblYaw,
                Plugin.LastYawUsedDeg,   180.0, "+0.0;-0.0;0.0",  "°");
            UpdateBar(BarPitchGrid,BarPitchNeg,BarPitchPos,LblPitch,
                Plugin.LastPitchUsedDeg, 30.0,  "+0.00;-0.00;0.00","°");
            UpdateBar(BarRollGrid, BarRollNeg, BarRollPos, LblRoll,
                Plugin.LastRollUsedDeg,  30.0,  "+0.00;-0.00;0.00","°");
            // The RPM bar uses its own 0..1 clamp instead of UpdateMonoBar.
            UpdateRpmBar();

            // ----- Raw physics bars -----
            UpdateBar(RawSwayGrid,  RawSwayNeg,  RawSwayPos,  LblRawSway,
                Plugin.LastAccelSway,        10.0,  "+0.00;-0.00;0.00", "m/s²");
            UpdateBar(RawHeaveGrid, RawHeaveNeg, RawHeavePos, LblRawHeave,
                Plugin.LastAccelHeave,       10.0,  "+0.00;-0.00;0.00", "m/s²");
            UpdateBar(RawSurgeGrid, RawSurgeNeg, RawSurgePos, LblRawSurge,
                Plugin.LastAccelSurge,       10.0,  "+0.00;-0.00;0.00", "m/s²");
            UpdateMonoBar(RawSpeedGrid, RawSpeedBar, LblRawSpeed,
                Plugin.LastSpeedKmhValue,    400.0, "0", "km/h");
            UpdateBar(RawYawGrid,   RawYawNeg,   RawYawPos,   LblRawYaw,
                Plugin.LastYawWorldRawValue, 200.0, "+0.0;-0.0;0.0", "(raw)");
            UpdateBar(RawPitchGrid, RawPitchNeg, RawPitchPos, LblRawPitch,
                Plugin.LastPitchRawValue,    30.0,  "+0.00;-0.00;0.00", "(raw)");
            UpdateBar(RawRollGrid,  RawRollNeg,  RawRollPos,  LblRawRoll,
                Plugin.LastRollRawValue,     30.0,  "+0.00;-0.00;0.00", "(raw)");
            // The ratio is scaled to percent against a 100 full scale. A ratio of 0.85 becomes 85,
            // filling 85% of the grid and showing "85 %". Unlike UpdateRpmBar, the label here is
            // not clamped.
            UpdateMonoBar(RawRpmGrid, RawRpmBar, LblRawRpm,
                Plugin.LastEngineRateRatio * 100.0, 100.0, "0", "%");

            // This runs only while ShowLiveMonitoring is on, because of the early return above.
            // With monitoring off, the license text updates only on Loaded and after license
            // actions, and the log status below stops changing.
            UpdateLicenseUi();

            // ----- Telemetry log status -----
            var logger = Plugin.Logger;
            // While recording, the orange-red row count and path are shown, and the return skips
            // the idle branch.
            if (logger.IsActive)
            {
                LogStatusText.Text = string.Format("recording  {0:N0} rows", logger.RowsWritten);
                LogStatusText.Foreground = Brushes.OrangeRed;
                LogPathText.Text = logger.CurrentPath;
                return;
            }
            LogStatusText.Text = "idle";
            // When idle, the status turns green and shows the last log path, or a placeholder if
            // no log has been written yet.
            LogStatusText.Foreground = new SolidColorBrush(Color.FromRgb(128, 255, 128));
            LogPathText.Text = string.IsNullOrEmpty(logger.CurrentPath) ? "(none yet)" : logger.CurrentPath;
        }

        /// <summary>
        /// Draws a centre-origin bar whose two halves each span half the grid width. A negative
        /// value fills barNeg and a positive one fills barPos. The other rectangle is zeroed so a
        /// sign change leaves no stale bar. Magnitude is clamped to full scale. With a 300-wide
        /// grid, value -7.5 and max 10: half=150, mag=0.75, barNeg=112.5, barPos=0, label "-7.50
        /// m/s". Value 25 clamps to 150.
        /// </summary>
        private static void UpdateBar(Grid container,
                                      Rectangle barNeg, Rectangle barPos,
                                      TextBlock lbl,
                                      double value, double maxValue,
                                      string format, string unit)
        {
            double half = container.ActualWidth / 2.0;
            // Before layout the grid has zero ActualWidth, so nothing is drawn and the label also
            // keeps its old text.
            if (half <= 0) return;

            double mag = Math.Min(Math.Abs(value) / maxValue, 1.0);
            double w = half * mag;

            // Zero goes to the positive branch with w=0, so both rectangles end up empty.
            if (value < 0)
            {
                barNeg.Width = w;
                barPos.Width = 0;
            }
            else
            {
                barPos.Width = w;
                barNeg.Width = 0;
            }

            // The three format sections cover positive, negative and zero, giving an explicit
            // sign, e.g. 0.5 gives "+0.50".
            lbl.Text = value.ToString(format) + " " + unit;
        }

        private void UpdateRpmBar()
        {
            double w = BarRpmGrid.ActualWidth;
            if (w <= 0) return;
            // The ratio is clamped to 0..1 for both width and label, so a ratio of 1.2 shows a
            // full bar and "100 %".
            double v = Math.Min(Math.Max(Plugin.LastEngineRateRatio, 0.0), 1.0);
            BarRpm.Width = w * v;
            LblRpm.Text = (v * 100.0).ToString("0") + " %";
        }

        /// <summary>
        /// Draws a left-anchored bar filled by value/maxValue clamped to 0..1, while the label
        /// shows the unclamped value. Speed 500 against max 400 gives a full bar labelled "500
        /// km/h", and negative values give an empty bar.
        /// </summary>
        private static void UpdateMonoBar(Grid container, Rectangle bar, TextBlock lbl,
                                          double value, double maxValue,
                                          string format, string unit)
        {
            double w = container.ActualWidth;
            if (w <= 0) return;
            double v = Math.Min(Math.Max(value / maxValue, 0.0), 1.0);
            bar.Width = w * v;
            lbl.Text = value.ToString(format) + " " + unit;
        }

        /// <summary>
        /// Each button's Tag names the gain it sets.
        /// </summary>
        private void Zero_Click(object sender, RoutedEventArgs e) => ApplyTagValue(sender, 0.0);
        private void One_Click(object sender, RoutedEventArgs e) => ApplyTagValue(sender, 1.0);

        private void ApplyTagValue(object sender, double value)
        {
            // Senders that are not Buttons with a string Tag are ignored, as is any tag the switch
            // does not list.
            if (!(sender is Button b) || !(b.Tag is string tag)) return;
            // Gains are written straight into the live profile object; nothing is saved here.
            var profile = Plugin.CurrentProfile;

            switch (tag)
            {
                case "Lat":  profile.TrajectoryGainLat = value;  break;
                case "Vert": profile.TrajectoryGainVert = value; break;
                case "Long": profile.TrajectoryGainLong = value; break;
                case "Yaw":  profile.HandlingYawGain = value;    break;
                case "Pitch":profile.HandlingPitchGain = value;  break;
                case "Roll": profile.HandlingRollGain = value;   break;
                case "Rpm":  profile.RpmGain = value;            break;
                // "Vib" sets the RPM vibration amplitude rather than a gain.
                case "Vib":  profile.RpmVibrationAmplitude = value; break;
            }
        }

        private void ZeroAll_Click(object sender, RoutedEventArgs e)
        {
            // Sets the seven axis and RPM gains to zero; RpmVibrationAmplitude is left as it is.
            var p = Plugin.CurrentProfile;
            p.TrajectoryGainLat = 0; p.TrajectoryGainVert = 0; p.TrajectoryGainLong = 0;
            p.HandlingYawGain = 0; p.HandlingPitchGain = 0; p.HandlingRollGain = 0; p.RpmGain = 0;
        }

        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            // Restores the same seven gains to 1, again leaving RpmVibrationAmplitude unchanged.
            var p = Plugin.CurrentProfile;
            p.TrajectoryGainLat = 1; p.TrajectoryGainVert = 1; p.TrajectoryGainLong = 1;
            p.HandlingYawGain = 1; p.HandlingPitchGain = 1; p.HandlingRollGain = 1; p.RpmGain = 1;
        }

        // ----- Presets -----

        private void RefreshPresetButtons()
        {
            // The panel is rebuilt from scratch on Loaded and on each game switch, so buttons from
            // the previous game are removed.
            PresetsPanel.Children.Clear();
            var game = Plugin.CurrentGameName;
            var presets = KnownPresets.For(game).ToList();
            // With no known presets, only the header text changes and the panel stays empty.
            if (presets.Count == 0)
            {
                PresetsHeaderText.Text = "No built-in presets known for '" + game + "'. Defaults applied. Tune manually, then Export to share.";
                return;
            }
            PresetsHeaderText.Text = "Built-in presets for '" + game + "'. The default one is auto-applied on first run.";
            foreach (var p in presets)
            {
                // The preset object itself is stored in Tag and read back by Preset_Click. The
                // default preset gets a blue-grey background.
                var btn = new Button
                {
                    Content = p.PresetName,
                    MinWidth = 180,
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 4),
                    Tag = p,
                    Background = p.IsDefault
                        ? new SolidColorBrush(Color.FromRgb(64, 96, 128))
                        : new SolidColorBrush(Color.FromRgb(58, 58, 58)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(96, 96, 96))
                };
                btn.Click += Preset_Click;
                PresetsPanel.Children.Add(btn);
            }
        }

        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is GameProfilePreset p))
                return;

            var res = MessageBox.Show(
                "Apply preset '" + p.PresetName + "' to current profile '" + Plugin.CurrentGameName + "'?\n" +
                "Current gain values will be overwritten.",
                "DrareNex", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Cancel or closing the box leaves the profile unchanged.
            if (res != MessageBoxResult.OK) return;

            Plugin.ApplyPreset(p);
        }

        // ----- Custom presets (JSON) -----

        private void RefreshPresetFiles_Click(object sender, RoutedEventArgs e) => RefreshPresetFilesList();

        private void RefreshPresetFilesList()
        {
            try
            {
                // The folder is created if missing, so GetFiles does not fail on first use.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SimHub", "DrareNexPresets");
                Directory.CreateDirectory(dir);
                // The "*.json" pattern also matches exported ".drarenex.json" files. Only file
                // names reach the combo, so the load handler rebuilds the full path from the same
                // folder.
                var files = Directory.GetFiles(dir, "*.json")
                                     .OrderBy(f => f)
                                     .Select(Path.GetFileName)
                                     .ToList();
                PresetFilesCombo.ItemsSource = files;
                // The first file is selected only when nothing is selected yet.
                if (files.Count > 0 && PresetFilesCombo.SelectedIndex < 0)
                    PresetFilesCombo.SelectedIndex = 0;
            }
            catch { }
        }

        private void LoadPresetFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = PresetFilesCombo.SelectedItem as string;
                // SelectedItem is null when the list is empty or nothing is selected.
                if (name == null) return;
                var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SimHub", "DrareNexPresets"), name);
                // The file may have been removed since the list was built; that case returns
                // without a message.
                if (!File.Exists(path)) return;
                // Malformed JSON throws and is reported by the catch below, while a null result
                // gets its own warning.
                var p = JsonConvert.DeserializeObject<GameProfilePreset>(File.ReadAllText(path));
                if (p == null) { MessageBox.Show("Invalid preset file.", "DrareNex", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var res = MessageBox.Show(
                    "Apply preset '" + p.PresetName + "' (originally for '" + p.GameKey + "') to the current profile '" +
                    Plugin.CurrentGameName + "'?\nCurrent gain values will be overwritten.",
                    "DrareNex", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (res != MessageBoxResult.OK) return;
                // The preset is applied whatever its GameKey; the mismatch is only shown in the
                // confirmation text.
                Plugin.ApplyPreset(p);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Load failed: " + ex.Message, "DrareNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExportPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty game name becomes "default", both for the file name and for the
                // preset's game key and name.
                var gameName = string.IsNullOrEmpty(Plugin.CurrentGameName) ? "default" : Plugin.CurrentGameName;
                var dlg = new SaveFileDialog
                {
                    Title = "Export DrareNex preset",
                    Filter = "DrareNex preset (*.drarenex.json)|*.drarenex.json|JSON (*.json)|*.json",
                    FileName = gameName + ".drarenex.json",
                    InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SimHub", "DrareNexPresets")
                };
                // The folder is created before the dialog opens so InitialDirectory points at an
                // existing folder.
                Directory.CreateDirectory(dlg.InitialDirectory);
                // ShowDialog returns bool?, so "!= true" covers both Cancel and a null result.
                if (dlg.ShowDialog() != true) return;

                // Snapshots the current profile into a preset named after the game with a " – user
                // export" suffix.
                var preset = GameProfilePreset.FromProfile(Plugin.CurrentProfile, gameName, gameName + " – user export");
                var json = JsonConvert.SerializeObject(preset, Formatting.Indented);
                File.WriteAllText(dlg.FileName, json);
                // The list is refreshed so an export saved into the presets folder appears in the
                // combo at once.
                RefreshPresetFilesList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "DrareNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ImportPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Import DrareNex preset",
                    Filter = "DrareNex preset (*.drarenex.json;*.json)|*.drarenex.json;*.json|All files (*.*)|*.*",
                    InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SimHub", "DrareNexPresets")
                };
                if (dlg.ShowDialog() != true) return;
                // Any chosen path is accepted; unreadable files or bad JSON end in the catch with
                // the exception message.
                var p = JsonConvert.DeserializeObject<GameProfilePreset>(File.ReadAllText(dlg.FileName));
                if (p == null) { MessageBox.Show("Invalid preset file.", "DrareNex", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                var res = MessageBox.Show(
                    "Apply preset '" + p.PresetName + "' (originally for '" + p.GameKey + "') to the current profile '" +
                    Plugin.CurrentGameName + "'?\nCurrent gain values will be overwritten.",
                    "DrareNex", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (res != MessageBoxResult.OK) return;
                Plugin.ApplyPreset(p);
                RefreshPresetFilesList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "DrareNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dir = Plugin.Logger.LogDirectory;
                // The log folder is created first so Explorer opens an existing folder; errors are
                // ignored.
                Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", dir);
            }
            catch { }
        }

        private void StopLog_Click(object sender, RoutedEventArgs e)
        {
            Plugin.StopLoggingNow();
        }

        // ----- License -----

        private void UpdateLicenseUi()
        {
            // Called on Loaded, on ticks while monitoring is shown, and after each license action.
            // The status text comes from the gate, and the colour and demo line depend on Status.
            var gate = Plugin.Gate;
            LicenseStatusText.Text = gate.StatusMessage;
            // colour the status text by severity
            switch (gate.Status)
            {
                case LicenseStatus.Valid:
                    LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(128, 255, 128));
                    LicenseDemoText.Text = "";
                    break;
                case LicenseStatus.OfflineGracePeriod:
                    LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 192, 128));
                    LicenseDemoText.Text = "Working offline. Will re-validate when internet is back.";
                    break;
                case LicenseStatus.Invalid:
                    LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 128, 128));
                    // DemoMinutesRemaining is printed as-is in the demo notice.
                    LicenseDemoText.Text = "Demo mode: emission will stop after " + gate.DemoMinutesRemaining + " more minute(s).";
                    break;
                default:
                    LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 192, 128));
                    // Statuses not listed above show the demo notice only when the gate reports
                    // IsDemo.
                    LicenseDemoText.Text = gate.IsDemo ? "Demo mode: emission will stop after " + gate.DemoMinutesRemaining + " more minute(s)." : "";
                    break;
            }
        }

        private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            var key = LicenseKeyBox.Text;
            // Activation needs the concrete LicenseFeatureGate type; any other gate gets a warning
            // instead.
            if (!(Plugin.Gate is LicenseFeatureGate lg))
            {
                MessageBox.Show("License gate not initialised.", "DrareNex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // While monitoring is shown, the next tick's UpdateLicenseUi replaces this placeholder
            // with the gate's StatusMessage.
            LicenseStatusText.Text = "Activating...";
            // The continuation resumes on the UI dispatcher, so the controls can be touched after
            // the await. The key is passed exactly as typed.
            var (ok, msg) = await lg.ActivateAsync(key);
            UpdateLicenseUi();
            // Only failures raise a message box; on success the status text alone reflects the
            // result.
            if (!ok) MessageBox.Show(msg, "DrareNex — activation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private async void DeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            var conf = MessageBox.Show(
                "Deactivate this license on this machine?\nIt will free one slot for another PC.",
                "DrareNex", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (conf != MessageBoxResult.Yes) return;
            // The Yes answer is asked before the gate type check, so an uninitialised gate
            // silently ignores the confirmation.
            if (!(Plugin.Gate is LicenseFeatureGate lg)) return;

            LicenseStatusText.Text = "Deactivating...";
            var (ok, msg) = await lg.DeactivateAsync();
            UpdateLicenseUi();
            // The gate's message is always shown, with the icon chosen by success or failure.
            MessageBox.Show(msg, "DrareNex", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private async void RevalidateLicense_Click(object sender, RoutedEventArgs e)
        {
            if (!(Plugin.Gate is LicenseFeatureGate lg)) return;
            LicenseStatusText.Text = "Re-validating...";
            // The result is not shown in a dialog; only the refreshed status text reports it.
            await lg.RevalidateAsync();
            UpdateLicenseUi();
        }

        private void ForceClearLicense_Click(object sender, RoutedEventArgs e)
        {
            var conf = MessageBox.Show(
                "Force-clear the local license data on this machine?\n\n" +
                "This only clears local data. The server-side activation slot remains used.\n" +
                "Use this only if you're stuck (e.g. server refused deactivation).\n\nContinue?",
                "DrareNex", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (conf != MessageBoxResult.Yes) return;
            if (!(Plugin.Gate is LicenseFeatureGate lg)) return;
            // Only local state is cleared; the confirmation text says the server-side slot stays
            // used.
            lg.ForceClearLocal();
            LicenseKeyBox.Text = "";
            UpdateLicenseUi();
        }

        private void ClearBindings_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Clear all DrareNex key/button bindings?\n\n" +
                "This removes every binding currently assigned to DrareNex.* actions.\nContinue?",
                "DrareNex — clear bindings", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            // ClearAllBindings returns how many bindings it removed, and that count is reported to
            // the user.
            int n = Plugin.ClearAllBindings();
            MessageBox.Show("Cleared " + n + " DrareNex binding(s).", "DrareNex", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
