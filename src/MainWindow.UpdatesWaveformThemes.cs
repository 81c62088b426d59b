/*
 * Handles the website link, an update check that downloads and verifies an installer, and helpers
 * that build settings dialogs. It also draws a scrolling waveform for each deck with
 * click-to-seek, switches themes, and decides when a docked panel may be dragged. The update check
 * reads a JSON manifest, validates its fields, and launches the installer only after the file
 * passes a size and SHA-256 check. Waveform analysis runs on a worker thread and publishes
 * peaks[deck] through the dispatcher. A per-deck cancellation source lets a newer analysis or a
 * clear supersede an older one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalleRio
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the station website through the shell so the default handler shows it; any failure
        /// goes to the status bar instead of being thrown.
        /// </summary>
        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://station.example/")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Status.Text = "Website: " + ex.Message;
            }
        }

        /// <summary>User-initiated update check against Quabenix's static latest.json.</summary>
        private void Updates_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is not awaited; CheckForUpdatesAsync catches its own exceptions,
            // so the handler returns at once while the check runs.
            _ = CheckForUpdatesAsync(interactive: true);
        }

        /// <summary>
        /// interactive controls whether the store, "up to date" and failure messages appear. An
        /// available update always prompts, because the Yes/No question below is not gated by the
        /// flag. Store-packaged installs return before any network access.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool interactive)
        {
            if (StoreDistribution.IsPackaged)
            {
                if (interactive)
                    SettingsVisuals.ShowMessage(this, "This installation is managed by Microsoft Store. Open Microsoft Store → Library → Get updates to check for updates. Radio Quabenix will not run the standalone EXE installer.",
                        "Microsoft Store updates", MessageBoxButton.OK);
                return;
            }
            try
            {
                // One client with a 12-second timeout serves both the manifest request and the
                // installer request below, and is disposed when the try block exits.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                string json = await http.GetStringAsync("https://station.example/downloads/latest.json");
                using var payload = System.Text.Json.JsonDocument.Parse(json);
                var root = payload.RootElement;
                // GetProperty throws when a key is missing and GetInt64 throws on a non-integer
                // sizeBytes; both end in the catch below as a failed check. A JSON null becomes
                // "", or "Unknown" for the date.
                string latestText = root.GetProperty("version").GetString() ?? "";
                string file = root.GetProperty("file").GetString() ?? "";
                string date = root.GetProperty("date").GetString() ?? "Unknown";
                string hash = root.GetProperty("sha256").GetString() ?? "";
                long size = root.GetProperty("sizeBytes").GetInt64();

                if (!Version.TryParse(latestText, out Version? latest))
                    throw new Exception("Invalid server version.");
                // An assembly without a version compares as 0.0, so any valid server version is
                // newer.
                Version current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
                if (latest <= current)
                {
                    if (interactive)
                        SettingsVisuals.ShowMessage(this, "Radio Quabenix is up to date.", "Updates", MessageBoxButton.OK);
                    return;
                }
                // The name must equal its own bare file name, which rejects directory parts. It
                // must also match the installer pattern with three numeric parts, so it can be
                // joined into the temp path and URL below.
                if (file != Path.GetFileName(file) ||
                    !System.Text.RegularExpressions.Regex.IsMatch(file, @"^Radio-Quabenix-Studio-[0-9]+(?:\.[0-9]+){2}-Windows-Setup\.exe$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    throw new Exception("Invalid installer filename.");
                // The file name must also carry exactly the advertised Major.Minor.Build, so a
                // manifest for 2.4.1 can only point at
                // "Radio-Quabenix-Studio-2.4.1-Windows-Setup.exe"; the Revision part is not
                // compared.
                if (!file.Equals($"Radio-Quabenix-Studio-{latest.Major}.{latest.Minor}.{latest.Build}-Windows-Setup.exe", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Installer filename/version mismatch.");
                // Size must lie between 1 and 2,000,000,000 bytes, and the hash must be exactly 64
                // hex digits.
                if (size <= 0 || size > 2_000_000_000 || hash.Length != 64 ||
                    !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"))
                    throw new Exception("Invalid installer metadata.");
                // Size is shown in units of 1,048,576 bytes: 52,428,800 bytes displays as 50.0 MB.
                string notes = $"Installed: {current}\nAvailable: {latest}\nRelease date: {date}\nSize: {size / 1048576.0:F1} MB\n\nDownload and install now?";
                if (SettingsVisuals.ShowMessage(this, notes, "Radio Quabenix update",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The base URI ends with a slash, so the escaped file name resolves inside the
                // downloads folder rather than replacing its last segment.
                Uri url = new(new Uri("https://station.example/downloads/"), Uri.EscapeDataString(file));
                // Installers go into a fixed subfolder of the temp directory; CreateDirectory does
                // nothing if the folder already exists.
                string folder = Path.Combine(Path.GetTempPath(), "DalleRioUpdates");
                Directory.CreateDirectory(folder);
                string destination = Path.Combine(folder, file);
                // A file passes only if it exists, has exactly the advertised byte count, and has
                // a SHA-256 matching the manifest ignoring case. Convert.ToHexString yields
                // uppercase. The length test runs first, so a wrong-sized file is rejected without
                // hashing. Hashing reads the whole file into memory.
                async Task<bool> valid() => File.Exists(destination) && new FileInfo(destination).Length == size &&
                    !string.IsNullOrEmpty(hash) &&
                    string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(destination))),
                                  hash, StringComparison.OrdinalIgnoreCase);
                // A previously downloaded file that already verifies is reused and nothing is
                // downloaded.
                if (!await valid())
                {
                    // ResponseHeadersRead streams the body straight into the file instead of
                    // buffering it first. A non-success status throws before the file is opened.
                    // FileMode.Create truncates any stale partial file.
                    using var response = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    await using var input = await response.Content.ReadAsStreamAsync();
                    await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
                    await input.CopyToAsync(output);
                }
                // This second check covers the freshly written file. On mismatch the file is
                // removed, and a failed delete is ignored so the verification error is the one
                // reported.
                if (!await valid())
                {
                    try { File.Delete(destination); } catch { }
                    throw new Exception("Installer size or SHA-256 verification failed. Update cancelled.");
                }
                // While broadcasting, the verified installer stays on disk and nothing is
                // launched; a later check finds it valid and skips the download.
                if (broadcasting)
                {
                    SettingsVisuals.ShowMessage(this,
                        "Installer downloaded and verified. Stop the live broadcast and choose Help → Check for updates to install. The current broadcast will not be interrupted.",
                        "Update ready", MessageBoxButton.OK);
                    return;
                }
                if (SettingsVisuals.ShowMessage(this, "Download verified. Close Radio Quabenix and start the installer?", "Install update",
                        MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // The installer starts through the shell, and the main window closes only after
                // the user agrees a second time.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(destination)
                { UseShellExecute = true });
                Close();
            }
            catch (Exception ex)
            {
                // In background mode every failure, whether network, parsing or verification, is
                // dropped silently.
                if (interactive)
                    SettingsVisuals.ShowMessage(this, "Update check failed: " + ex.Message, "Updates", MessageBoxButton.OK);
            }
        }

        /// <summary>Creates a settings dialog window with the shared Studio colours.</summary>
        private static Window NewSettingsWindow(string title, double height)
        {
            // Width is fixed at 550 and only the height varies per dialog; dialogs are resizable
            // and kept off the taskbar.
            return new Window { Title = title, Width = 550, Height = height, MinWidth = 450,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = SettingsVisuals.Background, Foreground = SettingsVisuals.Foreground,
                ResizeMode = ResizeMode.CanResize, ShowInTaskbar = false };
        }
        /// <summary>
        /// After SettingsVisuals.Apply, win.Content must be a DockPanel whose last child is a
        /// ScrollViewer, or the casts throw InvalidCastException. The returned StackPanel is where
        /// AddField, AddChoice and AddSave append controls in call order.
        /// </summary>
        private static StackPanel NewSettingsPanel(Window win)
        {
            var p = new StackPanel { Margin = new Thickness(20) };
            SettingsVisuals.Apply(win, win.Title);
            var chrome = (DockPanel)win.Content;
            var scroller = (ScrollViewer)chrome.Children[chrome.Children.Count - 1];
            scroller.Content = p;
            return p;
        }
        private static void AddLabel(StackPanel p, string label) =>
            p.Children.Add(new TextBlock { Text = label, Foreground = Brushes.LightSteelBlue, Margin = new Thickness(0, 7, 0, 3) });
        /// <summary>
        /// Adds a label and a themed text box, returning the box so the caller's save action can
        /// read its Text later.
        /// </summary>
        private static TextBox AddField(StackPanel p, string label, string value)
        {
            AddLabel(p, label);
            var t = new TextBox { Text = value, Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 5),
                Background = SettingsVisuals.Panel, Foreground = SettingsVisuals.Foreground,
                BorderBrush = SettingsVisuals.Cyan };
            p.Children.Add(t);
            return t;
        }
        /// <summary>
        /// Adds a label and a choice box from SettingsVisuals.Choice, returning the box for the
        /// save action to read.
        /// </summary>
        private static ComboBox AddChoice(StackPanel p, string label, IEnumerable<string> choices, string current)
        {
            AddLabel(p, label);
            var combo = SettingsVisuals.Choice(choices, current);
            p.Children.Add(combo);
            return combo;
        }
        /// <summary>
        /// The save action rejects bad input by throwing. An exception keeps the dialog open and
        /// shows its message; only success sets DialogResult to true and closes the window.
        /// </summary>
        private static void AddSave(StackPanel p, Window win, Action save)
        {
            var b = SettingsVisuals.Button("Save settings", true); b.Click += (_, _) =>
                {
                    try
                    {
                        save();
                        win.DialogResult = true;
                        win.Close();
                    }
                    catch (Exception ex)
                    {
                        SettingsVisuals.ShowMessage(win, ex.Message, "Invalid settings", MessageBoxButton.OK);
                    }
                };
            p.Children.Add(b);
        }

        // ─── Waveform (visual overview, click to seek) ───
        private void ClearWaveform(int deck)
        {
            // Cancels any analysis still running for this deck so its result is not published
            // later, then empties the peaks and the canvas.
            waveformCancel[deck]?.Cancel();
            peaks[deck] = Array.Empty<float>();
            if ((deck == 0 ? WaveformA : WaveformB) is { } c) c.Children.Clear();
        }

        /// <summary>
        /// Each call replaces the deck's cancellation source, so only the latest analysis can
        /// publish. An older one stops at its next buffer or is ignored on the UI thread.
        /// </summary>
        private void StartWaveformAnalysis(int deck, string file)
        {
            waveformCancel[deck]?.Cancel();
            var cts = new System.Threading.CancellationTokenSource(); waveformCancel[deck] = cts;
            Task.Run(() =>
            {
                try
                {
                    using var reader = new NAudio.Wave.AudioFileReader(file);
                    // Produces one peak per 1/20 second of interleaved samples: 44,100 Hz stereo
                    // gives 44,100 × 2 / 20 = 4,410 values per group. Math.Max keeps each group at
                    // least one value long.
                    int groupSize = Math.Max(1, reader.WaveFormat.SampleRate * reader.WaveFormat.Channels / 20);
                    var buffer = new float[8192]; var values = new List<float>(); int read; float max = 0; int count = 0;
                    while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        for (int i = 0; i < read; i++)
                        {
                            // max and count carry across reads, so groups are not cut at each
                            // 8,192-value buffer boundary.
                            max = Math.Max(max, Math.Abs(buffer[i]));
                            if (++count >= groupSize) { values.Add(max); max = 0; count = 0; }
                        }
                    }
                    // A trailing partial group still yields one final peak.
                    if (count > 0) values.Add(max);
                    var data = values.ToArray();
                    // Publishes on the UI thread; the cancellation check drops a result that
                    // finished after the deck was cleared or reloaded. The first draw is at
                    // position 0.
                    Dispatcher.BeginInvoke(() => { if (!cts.IsCancellationRequested) { peaks[deck] = data; DrawWaveform(deck, 0); } });
                }
                catch (OperationCanceledException) {}
                catch (Exception ex)
                {
                    // Errors are reported only if this analysis is still current, so a superseded
                    // file's failure stays silent.
                    Dispatcher.BeginInvoke(() => { if (!cts.IsCancellationRequested) Status.Text = "Waveform unavailable: " + ex.Message; });
                }
            }, cts.Token);
        }

        /// <summary>
        /// Throttles redraws to one per 100 ms per deck; calls inside that window are dropped, not
        /// deferred.
        /// </summary>
        private void RenderWaveform(int deck, double seconds)
        {
            var now = DateTime.UtcNow;
            if (now - lastWaveDraw[deck] < TimeSpan.FromMilliseconds(100)) return;
            lastWaveDraw[deck] = now; DrawWaveform(deck, seconds);
        }

        private void DrawWaveform(int deck, double seconds)
        {
            var canvas = deck == 0 ? WaveformA : WaveformB; if (canvas == null || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0) return;
            canvas.Children.Clear(); float[] data = peaks[deck]; if (data.Length == 0) return;
            // Each 4 px bar stands for one 1/20-second peak, so the view scrolls 80 px per second
            // of playback.
            double width = canvas.ActualWidth, height = canvas.ActualHeight, centre = width / 2, step = 4.0;
            // start is the peak index under the centre line: 12.3 s gives index 246.
            int start = (int)(seconds * 20);
            for (double x = 0; x < width; x += step)
            {
                // Maps x to a peak relative to the centre. With width 400 the centre is 200, so x
                // = 0 shows start − 50 and the view spans about 2.5 s each side. Indices outside
                // the data leave gaps near the track's start and end.
                int index = start + (int)Math.Round((x - centre) / step);
                if (index < 0 || index >= data.Length) continue;
                // Height scales the peak to the canvas but stays between 2 px and height − 5. On a
                // 60 px canvas a peak of 0.5 gives 27 px, and a peak above 1 is capped at 55 px.
                double barHeight = Math.Max(2, Math.Min(height - 5, data[index] * (height - 6)));
                var bar = new System.Windows.Shapes.Rectangle { Width = step - 1.4, Height = barHeight, Fill = waveBrushes[deck],
                    Opacity = x < centre ? 0.60 : 0.95, IsHitTestVisible = false };
                Canvas.SetLeft(bar, x); Canvas.SetTop(bar, (height - barHeight) / 2); canvas.Children.Add(bar);
            }
        }

        private void Waveform_Click(object sender, MouseButtonEventArgs e)
        {
            int deck = sender == WaveformA ? 0 : 1; var canvas = (Canvas)sender; var reader = decks[deck].Reader;
            if (reader == null || canvas.ActualWidth <= 0) return;
            // Inverts the drawing scale: the pixel offset from centre is divided by 4 px per peak,
            // then by 20 peaks per second. A click 200 px right of centre seeks 2.5 s ahead.
            double seconds = reader.CurrentTime.TotalSeconds + ((e.GetPosition(canvas).X - canvas.ActualWidth / 2) / 4.0 / 20.0);
            // The target is clamped between 0 and 50 ms before the end; the upper bound never
            // drops below 0 for very short files.
            reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, reader.TotalTime.TotalSeconds - 0.05)));
        }
        private void Waveform_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Redraws immediately at the current position, bypassing the throttle; without a
            // loaded reader it draws from position 0.
            int deck = sender == WaveformA ? 0 : 1; DrawWaveform(deck, decks[deck].Reader?.CurrentTime.TotalSeconds ?? 0);
        }

        private static Color ColorOf(string value) => (Color)ColorConverter.ConvertFromString(value);
        private static SolidColorBrush BrushOf(string value) => new(ColorOf(value));
        private void ApplyStudioTheme(string name)
        {
            // Unknown names fall back to the first theme, so StudioThemes must not be empty.
            var theme = StudioThemes.FirstOrDefault(t => t.Name == name) ?? StudioThemes[0];
            var resources = Resources;
            resources["QuabenixBackground"] = new LinearGradientBrush(ColorOf(theme.Background), ColorOf(theme.Panel), 40);
            resources["QuabenixCosmos"] = new LinearGradientBrush(ColorOf(theme.Background), ColorOf(theme.Chrome), 80);
            resources["QuabenixGlow"] = new LinearGradientBrush(ColorOf(theme.Chrome), ColorOf(theme.Accent), 0);
            resources["Panel"] = new LinearGradientBrush(ColorOf(theme.PanelLight), ColorOf(theme.Panel), 90);
            resources["PanelLight"] = BrushOf(theme.PanelLight);
            resources["Accent"] = BrushOf(theme.Accent);
            resources["StudioChrome"] = BrushOf(theme.Chrome);
            resources["StudioEdge"] = BrushOf(theme.Edge);
            resources["StudioButton"] = new LinearGradientBrush(ColorOf(theme.PanelLight), ColorOf(theme.Button), 90);
            resources["ThemeForeground"] = BrushOf(theme.Foreground);
            // The muted colour is not part of the theme data: "Arctic Light" gets a darker
            // grey-blue, and every other theme gets a light one.
            resources["ThemeMuted"] = BrushOf(theme.Name == "Arctic Light" ? "#4A6075" : "#B5C8D9");
            resources["ThemeBackground"] = BrushOf(theme.Background);
            resources["ThemePanel"] = BrushOf(theme.Panel);
            resources["ThemeButton"] = BrushOf(theme.Button);
            resources["ThemeSelection"] = BrushOf(theme.PanelLight);
            resources["ThemeAccent"] = BrushOf(theme.Accent);
            // Copies the same brushes into application resources so other windows that look up
            // these keys follow the theme too.
            foreach (var key in new[] { "QuabenixBackground", "QuabenixCosmos", "QuabenixGlow", "Panel",
                "PanelLight", "Accent", "StudioChrome", "StudioEdge", "StudioButton", "ThemeForeground",
                "ThemeMuted", "ThemeBackground", "ThemePanel", "ThemeButton", "ThemeSelection", "ThemeAccent" })
                Application.Current.Resources[key] = resources[key];
            Foreground = BrushOf(theme.Foreground);
            // Only records the choice; persisting it is up to the caller, as the theme manager
            // does with SaveSettings.
            settings.SelectedTheme = theme.Name;
        }
        private void ThemeManager_Click(object sender, RoutedEventArgs e)
        {
            // The window is borderless. InstallDialogChrome must leave win.Content as a DockPanel,
            // which is cast below.
            var win = new Window { Title = "Radio Quabenix Studio — Themes", Width = 850, Height = 680,
                MinWidth = 680, MinHeight = 480, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.CanResize };
            // A resource reference rather than a fixed brush keeps the dialog background following
            // later theme changes.
            win.SetResourceReference(BackgroundProperty, "ThemeBackground");
            InstallDialogChrome(win, "THEMES");
            // Reuse the theme-coloured scrollbar style.
            win.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)];
            var shell = (DockPanel)win.Content;
            var body = new DockPanel { Margin = new Thickness(22, 14, 22, 18) };
            shell.Children.Add(body);
            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(header, Dock.Top);
            body.Children.Add(header);
            var head = new TextBlock { Text = "CHOOSE YOUR STUDIO THEME", FontSize = 23, FontWeight = FontWeights.Bold };
            head.SetResourceReference(ForegroundProperty, "ThemeForeground");
            header.Children.Add(head);
            var subhead = new TextBlock { Text = "Select a theme to apply it instantly · Workspace layout stays unchanged", Margin = new Thickness(0, 6, 0, 0) };
            subhead.SetResourceReference(ForegroundProperty, "ThemeMuted");
            header.Children.Add(subhead);
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            body.Children.Add(scroll);
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 }; scroll.Content = grid;
            foreach (var theme in StudioThemes)
            {
                // The active theme's card gets an accent border, a thicker edge and a check mark.
                bool selected = theme.Name == settings.SelectedTheme;
                // Cards use each theme's own colours rather than resources, so every card previews
                // its theme regardless of which one is active.
                var card = new Border { Background = BrushOf(theme.Background),
                    BorderBrush = BrushOf(selected ? theme.Accent : theme.Edge), BorderThickness = new Thickness(selected ? 2 : 1),
                    CornerRadius = new CornerRadius(12), Margin = new Thickness(6), Padding = new Thickness(16),
                    Cursor = Cursors.Hand, ToolTip = "Apply " + theme.Name };
                var stack = new StackPanel(); card.Child = stack;
                var title = new TextBlock { Text = theme.Name + (selected ? "   ✓" : ""), FontSize = 16,
                    FontWeight = FontWeights.SemiBold, Foreground = BrushOf(theme.Foreground), Margin = new Thickness(0, 0, 0, 12) };
                stack.Children.Add(title);
                var preview = new Border { Background = BrushOf(theme.Panel), CornerRadius = new CornerRadius(7), Padding = new Thickness(12) };
                var lines = new StackPanel(); preview.Child = lines;
                lines.Children.Add(new TextBlock { Text = "DECK A       MIXER       DECK B", FontSize = 11, Foreground = BrushOf(theme.Foreground) });
                var swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
                foreach (var c in new[] { theme.Accent, theme.Button, theme.PanelLight, theme.Edge })
                    swatches.Children.Add(new Border { Background = BrushOf(c), Width = 58, Height = 22,
                        CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 7, 0) });
                lines.Children.Add(swatches); stack.Children.Add(preview);
                // Applies and saves the theme, then closes and reopens the manager so the
                // selection marks are rebuilt. C# foreach gives each iteration a fresh variable,
                // so each card applies its own theme.
                card.MouseLeftButtonUp += (_, _) => { ApplyStudioTheme(theme.Name); SaveSettings(); win.Close(); ThemeManager_Click(this, new()); };
                grid.Children.Add(card);
            }
            // Show rather than ShowDialog keeps the main window usable while the manager is open.
            win.Show();
        }

        /// <summary>
        /// The loop stores each dockingPanels entry's starting Grid column in originalDockColumns
        /// under the same name. It reads dockingPanels after the six registrations above.
        /// </summary>
        private void InitializeGridDocking()
        {
            RegisterDockPanel("deck-a", DeckABorder);
            RegisterDockPanel("mic", MicrophonePanel);
            RegisterDockPanel("deck-b", DeckBBorder);
            RegisterDockPanel("library", LibraryPanel);
            RegisterDockPanel("queue", QueuePanel);
            RegisterDockPanel("history", HistoryPanel);
            foreach (var (name, panel) in dockingPanels)
                originalDockColumns[name] = Grid.GetColumn(panel);
        }

        /// <summary>
        /// Holding exactly Ctrl+Shift allows a drag to start anywhere. With no modifiers, it must
        /// begin on a TextBlock within the panel's top 42 px. Any other modifier combination blocks
        /// it.
        /// </summary>
        private static bool CanStartDockDrag(Border panel, MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) return true;
            if (Keyboard.Modifiers != ModifierKeys.None || e.OriginalSource is not TextBlock) return false;
            var point = e.GetPosition(panel);
            return point.Y >= 0 && point.Y <= 42;
        }

        /// <summary>
        /// Continuing a drag is looser than starting one: the pointer may range from 20 px above
        /// the panel to 90 px down, or anywhere while Ctrl+Shift is held.
        /// </summary>
        private static bool CanContinueDockDrag(Border panel, MouseEventArgs e)
        {
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) return true;
            if (Keyboard.Modifiers != ModifierKeys.None) return false;
            var point = e.GetPosition(panel);
            return point.Y >= -20 && point.Y <= 90;
        }
    }
}
