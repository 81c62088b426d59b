/*
 * Nested helper classes that hold the state captured by MainWindow's event handlers and dialog
 * builders. Each one keeps a reference to the owning window plus the controls or values a handler
 * needs. Its methods are wired as handlers that write changes into the owner's settings and then
 * save them. Several OnClosed handlers stop the owner's timers and set the owner's fields for that
 * window and its controls back to null. The code that later updates those controls checks them for
 * null first, so it skips windows that are already closed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;

namespace DalleRio;

public partial class MainWindow : Window, IComponentConnector
{
    private sealed partial class EqualizerBandSlider
    {
        /// <summary>
        /// Pushes the slider value into band index of scope.eq first, then formats the readout with
        /// a forced sign. For example, 3.4 shows "+3", -2.6 shows "-3" and 0 shows "0".
        /// </summary>
        internal void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            scope.eq.Set(index, slider.Value);
            value.Text = slider.Value.ToString("+0;-0;0");
        }
    }

    private sealed class HeaderClockScope
    {
        public DispatcherTimer headerClockTimer;

        /// <summary>
        /// Stops headerClockTimer whenever it is raised as an event handler. It ignores the sender
        /// and the event args.
        /// </summary>
        internal void StopTimer(object sender, System.EventArgs e)
        {
            headerClockTimer.Stop();
        }
    }

    /// <summary>
    /// Case-insensitive substring tests against a single query string. An empty query matches every
    /// item, because Contains of an empty string is true.
    /// </summary>
    private sealed class SearchFilter
    {
        public string query;
        public MainWindow owner;

        /// <summary>
        /// A song matches when the query appears in any one of its title, artist or album.
        /// </summary>
        internal bool MatchesSong(Song x)
        {
            return x.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Artist.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Album.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesHistory(HistoryEntry x)
        {
            return x.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Artist.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does a linear search of owner.library by Id. It returns null when no song has the
        /// entry's SongId, and the first match when several do.
        /// </summary>
        internal Song FindSong(HistoryEntry x)
        {
            return owner.library.FirstOrDefault((Song y) => y.Id == x.SongId);
        }

        /// <summary>
        /// A deck with no loaded song never matches, whatever the query is.
        /// </summary>
        internal bool MatchesDeck(Deck x)
        {
            return ((x.Song != null) ? MatchesSong(x.Song) : false);
        }
    }

    /// <summary>
    /// Backs the ducking settings dialog. Each control change writes one field of owner.settings
    /// and calls owner.ScheduleDuckSave. While owner.duckDialogLoading is true, changes update only
    /// the display.
    /// </summary>
    private sealed class DuckSettingsDialog
    {
        public MainWindow owner;
        public StackPanel stack;
        public ComboBox mode;
        public Window window;

        /// <summary>
        /// Stops micDuckSaveTimer and then calls SaveSettings directly, so the settings are written
        /// when the dialog closes whatever state that timer was in. Clearing duckSettingsWindow
        /// drops the owner's reference to this dialog.
        /// </summary>
        internal void OnClosed(object sender, System.EventArgs e)
        {
            owner.duckSettingsWindow = null;
            owner.micDuckSaveTimer.Stop();
            owner.SaveSettings();
        }

        /// <summary>
        /// Builds one labelled slider row: a header with the label and a right-docked numeric
        /// readout, then a slider that snaps to tick steps. A DuckSliderRow keeps the readout,
        /// slider, unit and setter together for its ValueChanged handler.
        /// </summary>
        internal void AddSlider(string label, double min, double max, double value, double tick, string unit, System.Action<int> setter)
        {
            DuckSliderRow row = new DuckSliderRow();
            row.dialog = this;
            row.unit = unit;
            row.setter = setter;
            DockPanel header = new DockPanel
            {
                Margin = new Thickness(0.0, 10.0, 0.0, 3.0)
            };
            row.number = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(57, 215, 255)),
                Width = 85.0,
                TextAlignment = TextAlignment.Right
            };
            // The readout is docked right and added before the label. The label, as the last
            // child, then fills the space that remains.
            DockPanel.SetDock(row.number, Dock.Right);
            header.Children.Add(row.number);
            header.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = SettingsVisuals.Foreground
            });
            stack.Children.Add(header);
            Slider slider = new Slider();
            slider.Minimum = min;
            slider.Maximum = max;
            // Minimum and Maximum are set before Value, so the start value is coerced into that
            // range. The ValueChanged handler is attached only afterwards, so this first
            // assignment neither calls setter nor schedules a save.
            slider.Value = value;
            slider.TickFrequency = tick;
            slider.IsSnapToTickEnabled = true;
            row.slider = slider;
            // The cast truncates toward zero. For example, a value of 250.9 with unit "ms" shows
            // "250 ms".
            row.number.Text = $"{(int)value} {row.unit}";
            row.slider.ValueChanged += row.OnValueChanged;
            stack.Children.Add(row.slider);
        }

        /// <summary>
        /// Each of these setters writes one integer setting. They are passed to AddSlider as the
        /// setter delegate, and the row handler calls them after it truncates the slider value.
        /// </summary>
        internal void SetReduction(int v)
        {
            owner.settings.DuckReductionPercent = v;
        }

        internal void SetAttack(int v)
        {
            owner.settings.DuckAttackMs = v;
        }

        internal void SetRelease(int v)
        {
            owner.settings.DuckReleaseMs = v;
        }

        internal void SetHold(int v)
        {
            owner.settings.DuckHoldMs = v;
        }

        internal void SetThreshold(int v)
        {
            owner.settings.DuckThresholdDbfs = v;
        }

        /// <summary>
        /// Also ticks the main window's DuckEnabled box, so both toggles show the same state.
        /// </summary>
        internal void OnEnabled(object sender, RoutedEventArgs e)
        {
            owner.settings.Ducking = true;
            owner.DuckEnabled.IsChecked = true;
            owner.ScheduleDuckSave();
        }

        internal void OnDisabled(object sender, RoutedEventArgs e)
        {
            owner.settings.Ducking = false;
            owner.DuckEnabled.IsChecked = false;
            owner.ScheduleDuckSave();
        }

        internal void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while the dialog is still being filled are ignored. With no
            // selected item, the mode falls back to "MIC ON".
            if (!owner.duckDialogLoading)
            {
                owner.settings.DuckMode = mode.SelectedItem?.ToString() ?? "MIC ON";
                owner.ScheduleDuckSave();
            }
        }

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            window.Close();
        }
    }

    /// <summary>
    /// Per-slider state for the ducking dialog, connecting one Slider to its readout and its
    /// setting setter.
    /// </summary>
    private sealed class DuckSliderRow
    {
        public TextBlock number;
        public Slider slider;
        public string unit;
        public System.Action<int> setter;
        public DuckSettingsDialog dialog;

        /// <summary>
        /// The readout always tracks the slider, even while the dialog is loading. The setting and
        /// the scheduled save happen only when duckDialogLoading is false. For example, -12.9 is
        /// stored as -12.
        /// </summary>
        internal void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            number.Text = $"{(int)slider.Value} {unit}";
            if (!dialog.owner.duckDialogLoading)
            {
                setter((int)slider.Value);
                dialog.owner.ScheduleDuckSave();
            }
        }
    }

    /// <summary>
    /// Holds the connection parameters, packet queue and callbacks for one MP3 broadcast session to
    /// a SHOUTcast or Icecast server. The byte counters and confirm methods report progress back to
    /// the owner.
    /// </summary>
    private sealed class StreamSession
    {
        public bool isShoutcast;
        public MainWindow owner;
        public string host;
        public int serverPort;
        public System.Threading.CancellationToken token;
        public string password;
        public int bitrate;
        public BlockingCollection<byte[]> packets;
        public string user;
        public string mount;
        public Action<int> countShoutcastBytes;
        public Action confirmShoutcast;
        public Action<int> countIcecastBytes;
        public Action confirmIcecast;

        /// <summary>
        /// Interlocked.Add keeps owner.broadcastEncodedBytes consistent if the counting and the
        /// reading happen on different threads.
        /// </summary>
        internal void CountShoutcastBytes(int n)
        {
            System.Threading.Interlocked.Add(ref owner.broadcastEncodedBytes, n);
        }

        /// <summary>
        /// Marks the stream confirmed only while owner.broadcasting is still true, so a
        /// confirmation that arrives after the broadcast stopped changes nothing. It writes to WPF
        /// controls, so it must run on the UI thread.
        /// </summary>
        internal void ConfirmShoutcast()
        {
            if (owner.broadcasting)
            {
                owner.streamConfirmed = true;
                owner.UpdateBroadcastHeader();
                owner.Status.Text = "SHOUTcast handshake OK; MP3 sending (listener audio not yet verified).";
            }
        }

        /// <summary>
        /// The Icecast counter adds to the same owner.broadcastEncodedBytes total as the SHOUTcast
        /// one.
        /// </summary>
        internal void CountIcecastBytes(int n)
        {
            System.Threading.Interlocked.Add(ref owner.broadcastEncodedBytes, n);
        }

        /// <summary>
        /// Same rule as ConfirmShoutcast: it does nothing once broadcasting has ended, and it
        /// touches UI controls.
        /// </summary>
        internal void ConfirmIcecast()
        {
            if (owner.broadcasting)
            {
                owner.streamConfirmed = true;
                owner.UpdateBroadcastHeader();
                owner.Status.Text = "Icecast source accepted; sending MP3 (listener audio not yet verified).";
            }
        }
    }

    /// <summary>
    /// Carries a broadcast exception to a handler that stops the broadcast and then shows the
    /// exception message in the status bar.
    /// </summary>
    private sealed class StreamError
    {
        public Exception ex;
        public StreamSession session;

        internal void Report()
        {
            session.owner.StopBroadcast();
            session.owner.Status.Text = "MP3 broadcast error: " + ex.Message;
        }
    }

    /// <summary>
    /// Same behaviour as StreamError, using its own exception. It reaches the owner through
    /// outer.session.
    /// </summary>
    private sealed class NestedStreamError
    {
        public Exception ex;
        public StreamError outer;

        internal void Report()
        {
            outer.session.owner.StopBroadcast();
            outer.session.owner.Status.Text = "MP3 broadcast error: " + ex.Message;
        }
    }

    /// <summary>
    /// Receives captured microphone audio, buffers it and keeps a running peak level for the owner.
    /// </summary>
    private sealed class MicrophoneCapture
    {
        public BufferedWaveProvider buffered;
        public MainWindow owner;

        /// <summary>
        /// Queues the raw bytes first, then scans them as 16-bit signed samples for the largest
        /// absolute value, normalised by 32768. A sample of -32768 gives 1.0 and 16384 gives 0.5.
        /// The i + 1 &lt; BytesRecorded test skips a trailing odd byte.
        /// </summary>
        internal void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
            float peak = 0f;
            for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f));
            }
            // Keeps the larger of the stored peak and the new one scaled by MicGain percent. For
            // example, a raw peak of 0.5 at MicGain 80 gives 0.4. While microphoneOn is false the
            // peak is forced to 0.
            owner.microphonePeak = owner.microphoneOn ? Math.Max(owner.microphonePeak, peak * owner.settings.MicGain / 100f) : 0f;
        }
    }

    /// <summary>
    /// Checks whether a file on disk already matches an expected size and SHA-256 hash.
    /// </summary>
    private sealed class DownloadCheck
    {
        public string destination;
        public long size;
        public string hash;

        /// <summary>
        /// Runs the cheap checks first: a missing file or a wrong length returns false without
        /// reading the file. Only then is the whole file hashed. The hex comparison ignores case,
        /// because ToHexString produces uppercase.
        /// </summary>
        internal async Task<bool> IsCompleteAsync()
        {
            if (!File.Exists(destination))
            {
                return false;
            }
            if (new FileInfo(destination).Length != size)
            {
                return false;
            }
            await using FileStream stream = File.OpenRead(destination);
            string actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            return actual.Equals(hash, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds the controls of the bed window and handles its events. Every edit writes into
    /// owner.bedSettings and calls SaveBedSettings straight away.
    /// </summary>
    private sealed class BedWindowBuilder
    {
        public Brush white;
        public Brush panel;
        public MainWindow owner;
        public ListBox library;
        public ComboBox auto;
        public ComboBox start;
        public Slider volume;
        public Slider fade;
        public Window window;

        /// <summary>
        /// A null color falls back to the builder's white brush. Long text is cut with an ellipsis.
        /// </summary>
        internal TextBlock Label(string value, double size = 12.0, Brush color = null, bool bold = false)
        {
            return new TextBlock
            {
                Text = value,
                FontSize = size,
                Foreground = color ?? white,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// Without a margin, cards get a 12-unit bottom gap only.
        /// </summary>
        internal Border Card(UIElement child, Thickness? margin = null)
        {
            return new Border
            {
                Background = panel,
                CornerRadius = new CornerRadius(10.0),
                Padding = new Thickness(14.0),
                Margin = margin ?? new Thickness(0.0, 0.0, 0.0, 12.0),
                Child = child
            };
        }

        /// <summary>
        /// The glyph is drawn with the Segoe MDL2 Assets icon font beside a bold label. A click
        /// invokes the given action.
        /// </summary>
        internal Button ActionButton(string glyph, string label, Brush color, Action action)
        {
            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16.0,
                Foreground = white,
                Margin = new Thickness(0.0, 0.0, 9.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            });
            content.Children.Add(Label(label, 12.0, white, true));
            Button button = new Button
            {
                Content = content,
                Background = color,
                Foreground = white,
                BorderThickness = new Thickness(0.0),
                Padding = new Thickness(11.0, 12.0, 11.0, 12.0),
                Margin = new Thickness(0.0, 0.0, 8.0, 8.0),
                Cursor = Cursors.Hand,
                MinHeight = 43.0,
                MinWidth = 130.0
            };
            button.Click += (_, _) => action();
            return button;
        }

        internal void StartBed()
        {
            owner.StartBed(false);
        }

        /// <summary>
        /// Rebuilds the list from bedSettings.Library on every call. Each item shows the file name
        /// without its extension and keeps the full path in Tag, which the double-click and remove
        /// handlers read back.
        /// </summary>
        internal void RefreshLibrary()
        {
            library.Items.Clear();
            foreach (string path in owner.bedSettings.Library)
            {
                library.Items.Add(new ListBoxItem
                {
                    Content = Path.GetFileNameWithoutExtension(path),
                    Tag = path,
                    Foreground = white,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(7.0, 5.0, 7.0, 5.0)
                });
            }
        }

        /// <summary>
        /// Choosing the current bed again, compared without case, returns early, so playback is not
        /// stopped. Otherwise it stops the bed, stores the new path, updates the label if the
        /// window is open and saves.
        /// </summary>
        internal void SelectBed(string path)
        {
            if (string.Equals(path, owner.bedSettings.File, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            owner.StopBedNow();
            owner.bedSettings.File = path;
            if (owner.bedFileLabel != null)
            {
                owner.bedFileLabel.Text = Path.GetFileNameWithoutExtension(path);
            }
            owner.SaveBedSettings();
        }

        internal void OnLibraryDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (library.SelectedItem is ListBoxItem item && item.Tag is string path)
            {
                SelectBed(path);
            }
        }

        /// <summary>
        /// Adds the chosen files, skipping paths already in the library regardless of case. The
        /// first chosen file becomes the bed only if none was set, and that selection is saved
        /// before the list is rebuilt.
        /// </summary>
        internal void AddFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Audio files|*.mp3;*.wav;*.flac;*.aiff;*.wma|All files|*.*"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            foreach (string file in dialog.FileNames)
            {
                if (!owner.bedSettings.Library.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    owner.bedSettings.Library.Add(file);
                }
            }
            if (string.IsNullOrWhiteSpace(owner.bedSettings.File) && dialog.FileNames.Length != 0)
            {
                SelectBed(dialog.FileNames[0]);
            }
            RefreshLibrary();
            owner.SaveBedSettings();
        }

        /// <summary>
        /// Removes every case-insensitive match of the selected path. If that path was the active
        /// bed, playback stops and File is set to an empty string so that no bed stays selected.
        /// </summary>
        internal void RemoveSelected()
        {
            if (library.SelectedItem is not ListBoxItem item || item.Tag is not string path)
            {
                return;
            }
            owner.bedSettings.Library.RemoveAll((string p) => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (string.Equals(owner.bedSettings.File, path, StringComparison.OrdinalIgnoreCase))
            {
                owner.StopBedNow();
                owner.bedSettings.File = "";
                if (owner.bedFileLabel != null)
                {
                    owner.bedFileLabel.Text = "No BED selected";
                }
            }
            RefreshLibrary();
            owner.SaveBedSettings();
        }

        /// <summary>
        /// With no selection, "Off" is stored.
        /// </summary>
        internal void OnAutoModeChanged(object sender, SelectionChangedEventArgs e)
        {
            owner.bedSettings.AutoMode = auto.SelectedItem?.ToString() ?? "Off";
            owner.SaveBedSettings();
        }

        /// <summary>
        /// With no selection, "AfterTrack" is stored.
        /// </summary>
        internal void OnTalkStartChanged(object sender, SelectionChangedEventArgs e)
        {
            owner.bedSettings.TalkStart = start.SelectedItem?.ToString() ?? "AfterTrack";
            owner.SaveBedSettings();
        }

        /// <summary>
        /// Saves on every value change, so dragging the slider writes the settings at each step. P0
        /// formats 0.75 as "75%" in an en-US culture.
        /// </summary>
        internal void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            owner.bedSettings.Volume = volume.Value;
            if (owner.bedVolumeValue != null)
            {
                owner.bedVolumeValue.Text = $"{volume.Value:P0}";
            }
            owner.SaveBedSettings();
        }

        /// <summary>
        /// F1 shows one decimal place, for example "2.5 s".
        /// </summary>
        internal void OnFadeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            owner.bedSettings.FadeSeconds = fade.Value;
            if (owner.bedFadeValue != null)
            {
                owner.bedFadeValue.Text = $"{fade.Value:F1} s";
            }
            owner.SaveBedSettings();
        }

        /// <summary>
        /// Returns early when nothing is loaded or the window's controls have been cleared. The mm
        /// format shows only the minutes component, so 1:05:00 appears as 05:00. Progress is the
        /// played fraction, for example 30 s of 120 s gives 0.25, and a zero total gives 0.
        /// </summary>
        internal void OnUiTick(object sender, System.EventArgs e)
        {
            if (owner.bedReader == null || owner.bedClock == null || owner.bedProgress == null)
            {
                return;
            }
            TimeSpan total = owner.bedReader.TotalTime;
            TimeSpan current = owner.bedReader.CurrentTime;
            owner.bedClock.Text = current.ToString("mm\\:ss") + " / " + total.ToString("mm\\:ss");
            owner.bedProgress.Value = total.TotalSeconds > 0.0 ? Math.Clamp(current.TotalSeconds / total.TotalSeconds, 0.0, 1.0) : 0.0;
        }

        /// <summary>
        /// Stores the window geometry before saving. It then clears the owner's references to this
        /// window and its controls, so the null checks elsewhere skip updates to a closed window.
        /// </summary>
        internal void OnClosed(object sender, System.EventArgs e)
        {
            owner.bedUiTimer?.Stop();
            owner.bedUiTimer = null;
            owner.bedSettings.Left = window.Left;
            owner.bedSettings.Top = window.Top;
            owner.bedSettings.Width = window.Width;
            owner.bedSettings.Height = window.Height;
            owner.SaveBedSettings();
            owner.bedWindow = null;
            owner.bedStatus = null;
            owner.bedFileLabel = null;
            owner.bedClock = null;
            owner.bedProgress = null;
            owner.bedVolumeValue = null;
            owner.bedFadeValue = null;
        }
    }

    /// <summary>
    /// Case-insensitive equality test of a path against the stored path, for use as a predicate.
    /// </summary>
    private sealed class PathMatch
    {
        public string path;

        internal bool Matches(string p)
        {
            return string.Equals(p, path, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Shows the broadcast state and the tail of the broadcast diagnostics log, refreshed by a timer.
    /// </summary>
    private sealed class BroadcastMonitor
    {
        public TextBlock status;
        public MainWindow owner;
        public TextBox log;

        /// <summary>
        /// Builds three status lines; the badge falls back to "Unknown" and a missing header or
        /// status gives an empty line. Only the last 24000 bytes of the log are read; for a
        /// 100000-byte file reading starts at offset 76000, and a smaller file is read whole.
        /// FileShare.ReadWrite lets the file be read while another writer keeps it open. IO and
        /// access errors leave the previous log text in place until the next tick.
        /// </summary>
        internal void Refresh()
        {
            status.Text = "Broadcast state: " + (owner.BroadcastStateBadge?.Text ?? "Unknown") + "\n" + owner.BroadcastHeader?.Text + "\n" + owner.Status?.Text;
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "broadcast-diagnostics.log");
                if (File.Exists(path))
                {
                    using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    stream.Seek(Math.Max(0L, stream.Length - 24000L), SeekOrigin.Begin);
                    using StreamReader reader = new StreamReader(stream);
                    log.Text = reader.ReadToEnd();
                }
                else
                {
                    log.Text = "No broadcast-diagnostics.log file found. Use Tools > View logs for application diagnostics.";
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        internal void OnTick(object sender, System.EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Stops the refresh timer and clears the owner's references, so the monitor is no longer
        /// refreshed.
        /// </summary>
        internal void OnClosed(object sender, System.EventArgs e)
        {
            owner.broadcastMonitorTimer?.Stop();
            owner.broadcastMonitorTimer = null;
            owner.broadcastMonitorWindow = null;
        }
    }

    private sealed class ClockTimers
    {
        public TextBox minutes;
        public Window win;
        public MainWindow owner;
        public TextBlock countdown;
        public TextBlock localClock;
        public TextBlock utcClock;

        /// <summary>
        /// Accepts durations above 0 and up to 1440 minutes, parsed in the current culture. For
        /// example, 2.5 sets a 2:30 duration that ends that long after now. Starting again replaces
        /// the running countdown.
        /// </summary>
        internal void OnStart(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(minutes.Text, out double value) || value <= 0.0 || value > 1440.0)
            {
                SettingsVisuals.ShowMessage(win, "Enter a duration between 0 and 1440 minutes.", "DalleRio", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            owner.countdownDuration = TimeSpan.FromMinutes(value);
            owner.countdownEnd = DateTimeOffset.UtcNow + owner.countdownDuration;
        }

        internal void OnStop(object sender, RoutedEventArgs e)
        {
            owner.countdownEnd = null;
            countdown.Text = "Countdown: stopped";
        }

        /// <summary>
        /// The clocks update on every call, and the countdown only while countdownEnd is set. When
        /// the countdown reaches zero, the end time is cleared before the sound plays, so the sound
        /// plays once. With 90 s left it shows "Remaining: 00:01:30".
        /// </summary>
        internal void Refresh()
        {
            localClock.Text = "Local: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            utcClock.Text = "UTC: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            if (!owner.countdownEnd.HasValue)
            {
                return;
            }
            TimeSpan remaining = owner.countdownEnd.Value - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                owner.countdownEnd = null;
                countdown.Text = "Countdown complete";
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }
            countdown.Text = "Remaining: " + remaining.ToString("hh\\:mm\\:ss");
        }

        internal void OnTick(object sender, System.EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Also clears countdownEnd, so a countdown does not carry over into the next time the
        /// window opens.
        /// </summary>
        internal void OnClosed(object sender, System.EventArgs e)
        {
            owner.clockTimer?.Stop();
            owner.clockTimer = null;
            owner.clockTimersWindow = null;
            owner.countdownEnd = null;
        }
    }

    private sealed class BroadcastCenter
    {
        public MainWindow owner;
        public WrapPanel buttons;

        internal void OnClosed(object sender, System.EventArgs e)
        {
            owner.broadcastCenterWindow = null;
            owner.encoderListPanel = null;
            owner.encoderSummary = null;
        }

        /// <summary>
        /// Brushes come from the owner's resources by key. StyleBroadcastButton runs after they are
        /// set, so it can override them.
        /// </summary>
        internal Button AddButton(string title, Action action)
        {
            Button button = new Button
            {
                Content = title,
                Padding = new Thickness(15.0, 10.0, 15.0, 10.0),
                Margin = new Thickness(0.0, 0.0, 8.0, 5.0),
                Background = (Brush)owner.Resources["StudioButton"],
                Foreground = (Brush)owner.Resources["ThemeForeground"],
                BorderBrush = (Brush)owner.Resources["StudioEdge"]
            };
            owner.StyleBroadcastButton(button);
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
            return button;
        }

        internal void AddEncoder()
        {
            owner.EditEncoderProfile(null);
        }

        /// <summary>
        /// Copies the filtered profiles with ToList before looping, so connecting can change
        /// encoderProfiles without breaking the enumeration. The dashboard refreshes once, after
        /// all connects.
        /// </summary>
        internal void ConnectAll()
        {
            foreach (EncoderProfile profile in owner.encoderProfiles.Where((EncoderProfile x) => x.IncludeInConnectAll).ToList())
            {
                owner.ConnectEncoder(profile);
            }
            owner.RefreshEncoderDashboard();
        }

        /// <summary>
        /// Uses the same IncludeInConnectAll filter, so profiles left out of it stay connected.
        /// </summary>
        internal void DisconnectAll()
        {
            foreach (EncoderProfile profile in owner.encoderProfiles.Where((EncoderProfile x) => x.IncludeInConnectAll).ToList())
            {
                owner.DisconnectEncoder(profile.Id);
            }
            owner.RefreshEncoderDashboard();
        }

        /// <summary>
        /// Unlike DisconnectAll, this is not filtered by IncludeInConnectAll.
        /// </summary>
        internal void StopAll()
        {
            owner.StopAllMultiEncoders();
            owner.RefreshEncoderDashboard();
        }
    }

    private sealed class ClickAction
    {
        public Action action;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            action();
        }
    }

    /// <summary>
    /// Per-encoder row handlers. Toggling inclusion in Connect All saves the profiles straight
    /// away.
    /// </summary>
    private sealed class EncoderRow
    {
        public EncoderProfile profile;
        public MainWindow owner;

        internal void OnIncluded(object sender, RoutedEventArgs e)
        {
            profile.IncludeInConnectAll = true;
            owner.SaveEncoderProfiles();
        }

        internal void OnExcluded(object sender, RoutedEventArgs e)
        {
            profile.IncludeInConnectAll = false;
            owner.SaveEncoderProfiles();
        }

        internal void Connect()
        {
            owner.ConnectEncoder(profile);
        }

        internal void Disconnect()
        {
            owner.DisconnectEncoder(profile.Id);
        }

        internal void Edit()
        {
            owner.EditEncoderProfile(profile);
        }
    }

    private sealed partial class EncoderRowView
    {
        public WrapPanel actions;
        public EncoderSession session;
        public EncoderRow row;
    }
}
