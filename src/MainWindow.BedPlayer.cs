/*
 * Builds and drives the BED player: a floating window for picking, playing and fading a looping
 * background audio bed under the music decks, plus the talk-break controls that hand playback
 * between the decks and that bed. The window is built once and reused. A 250 ms UI timer mirrors
 * the reader position and the playback flags into the progress bar, clock and status line. Buttons
 * and automation only set flags such as bedTargetPlaying, bedManual, talkBreakArmed and
 * talkBreakHolding. UpdateBedPlayback reads those flags on each call, ramps the bed gain toward
 * its target and tears the bed down once it has faded to silence. The file also feeds PCM packets
 * to the multi-encoder sessions under their shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BedLibraryItem = System.Windows.Controls.ListBoxItem;

namespace DalleRio;

public partial class MainWindow
{
    /// <summary>
    /// Opens the BED player, or brings the existing one to the front. Building a second window
    /// would replace the shared label, progress and timer fields that the running timer and the
    /// playback methods write to.
    /// </summary>
    private void ShowBedWindow()
    {
        // Every automation combo gets the same height and top spacing.
        static ComboBox DropDown(string[] values, string selected)
        {
            ComboBox combo = SettingsVisuals.Choice(values, selected);
            combo.MinHeight = 34;
            combo.Margin = new Thickness(0, 7, 0, 0);
            return combo;
        }

        if (bedWindow is not null)
        {
            bedWindow.Show();
            bedWindow.Activate();
            return;
        }

        Brush dark = new SolidColorBrush(Color.FromRgb(13, 27, 44));
        Brush panel = new SolidColorBrush(Color.FromRgb(22, 43, 65));
        Brush muted = new SolidColorBrush(Color.FromRgb(160, 190, 213));
        Brush white = new SolidColorBrush(Color.FromRgb(235, 247, 255));
        Brush green = new SolidColorBrush(Color.FromRgb(28, 109, 92));
        Brush red = new SolidColorBrush(Color.FromRgb(135, 49, 68));
        Brush border = new SolidColorBrush(Color.FromRgb(39, 83, 125));
        Brush accent = new SolidColorBrush(Color.FromRgb(76, 220, 185));
        // The builder gets this window and the brushes, so the local helpers at the end of this
        // method can hand labels, cards, buttons and library work to it.
        var bed = new BedWindowBuilder { owner = this, white = white, panel = panel };
        var root = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 15) };
        var titles = new StackPanel();
        titles.Children.Add(Label("BED PLAYER", 21, white, true));
        titles.Children.Add(Label("Talk beds · Auto gap filler · Live breaks", 11, muted));
        header.Children.Add(titles);
        root.Children.Add(header);

        var now = new StackPanel();
        now.Children.Add(Label("NOW SELECTED", 10, muted, true));
        // Shows the bare file name. With no file set it shows a placeholder instead.
        bedFileLabel = Label(string.IsNullOrWhiteSpace(bedSettings.File) ? "No BED selected" : Path.GetFileNameWithoutExtension(bedSettings.File), 17, white, true);
        bedFileLabel.Margin = new Thickness(0, 6, 0, 11);
        now.Children.Add(bedFileLabel);
        bedProgress = new ProgressBar { Minimum = 0, Maximum = 1, Value = 0, Height = 7, Foreground = accent, Background = new SolidColorBrush(Color.FromRgb(49, 76, 99)), BorderThickness = new Thickness(0) };
        now.Children.Add(bedProgress);
        var top = new DockPanel { Margin = new Thickness(0, 9, 0, 0) };
        var loopIcon = Label("⟲  CONTINUOUS LOOP", 10, accent, true);
        DockPanel.SetDock(loopIcon, Dock.Right);
        top.Children.Add(loopIcon);
        bedClock = Label("00:00 / 00:00", 11, muted);
        top.Children.Add(bedClock);
        now.Children.Add(top);
        root.Children.Add(Card(now));

        var actions = new UniformGrid { Columns = 2, Rows = 3, Margin = new Thickness(0, 0, -8, 4) };
        actions.Children.Add(MakeButton("\uE768", "PLAY BED", green, () => StartBed(false)));
        actions.Children.Add(MakeButton("\uE71A", "STOP BED", red, StopBed));
        actions.Children.Add(MakeButton("\uE720", "TALK BREAK", border, ArmTalkBreak));
        actions.Children.Add(MakeButton("\uE768", "BED NOW", border, StartBedNow));
        actions.Children.Add(MakeButton("\uE72A", "NEXT SONG", border, ResumeTalkBreak));
        actions.Children.Add(MakeButton("\uE8BB", "CANCEL BREAK", red, CancelTalkBreak));
        root.Children.Add(actions);

        var libraryCard = new StackPanel();
        libraryCard.Children.Add(Label("BED LIBRARY", 12, white, true));
        libraryCard.Children.Add(Label("Double-click a BED to select it", 11, muted));
        // Settings loaded without a library start with an empty list. The current file is added if
        // missing (matched case-insensitively), so the selected bed always appears in the list.
        bedSettings.Library ??= [];
        if (!string.IsNullOrWhiteSpace(bedSettings.File) && !bedSettings.Library.Contains(bedSettings.File, StringComparer.OrdinalIgnoreCase))
        {
            bedSettings.Library.Add(bedSettings.File);
        }

        var library = new ListBox
        {
            Height = 116,
            Background = dark,
            Foreground = white,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 10, 0, 9),
            Padding = new Thickness(5)
        };
        bed.library = library;
        // A double-click selects the item's path only when a list item is actually selected.
        library.MouseDoubleClick += (_, _) => { if (library.SelectedItem is BedLibraryItem item) SelectBedForPlayback(item); };
        PopulateBedLibrary();
        libraryCard.Children.Add(library);

        var libraryButtons = new StackPanel { Orientation = Orientation.Horizontal };
        libraryButtons.Children.Add(MakeButton("\uE710", "ADD FILES", border, AddBeds));
        libraryButtons.Children.Add(MakeButton("\uE74D", "REMOVE", red, RemoveSelectedBed));
        libraryCard.Children.Add(libraryButtons);
        root.Children.Add(Card(libraryCard));

        var automation = new StackPanel();
        automation.Children.Add(Label("AUTOMATION", 12, white, true));
        automation.Children.Add(new TextBlock { Text = "Auto BED trigger", FontSize = 11, Foreground = muted, Margin = new Thickness(0, 12, 0, 0) });
        ComboBox auto = DropDown(["Off", "Always", "MicOnly"], bedSettings.AutoMode);
        // A cleared selection falls back to "Off", so AutoMode never becomes null.
        auto.SelectionChanged += (_, _) => bedSettings.AutoMode = auto.SelectedItem?.ToString() ?? "Off";
        automation.Children.Add(auto);
        automation.Children.Add(new TextBlock { Text = "Talk Break starts BED", FontSize = 11, Foreground = muted, Margin = new Thickness(0, 13, 0, 0) });
        ComboBox start = DropDown(["Immediately", "AfterTrack"], bedSettings.TalkStart);
        // A cleared selection falls back to "AfterTrack".
        start.SelectionChanged += (_, _) => bedSettings.TalkStart = start.SelectedItem?.ToString() ?? "AfterTrack";
        automation.Children.Add(start);

        var volumeLabel = new DockPanel { Margin = new Thickness(0, 16, 0, 4) };
        bedVolumeValue = Label($"{bedSettings.Volume:P0}", 12, accent, true);
        DockPanel.SetDock(bedVolumeValue, Dock.Right);
        volumeLabel.Children.Add(bedVolumeValue);
        volumeLabel.Children.Add(Label("BED VOLUME", 11, muted, true));
        automation.Children.Add(volumeLabel);
        var volume = new Slider { Minimum = 0, Maximum = 1, Value = bedSettings.Volume, Foreground = accent };
        // The new volume is saved at once. The live gain is set directly only while the bed should
        // be playing and no BED NOW fade runs. Otherwise UpdateBedPlayback ramps toward the stored
        // value.
        volume.ValueChanged += (_, e) =>
        {
            bedSettings.Volume = e.NewValue;
            if (bedVolumeValue is not null) bedVolumeValue.Text = $"{e.NewValue:P0}";
            if (bedGain is not null && bedTargetPlaying && !bedNowFading) bedGain.Volume = (float)e.NewValue;
        };
        automation.Children.Add(volume);

        var fadeLabel = new DockPanel { Margin = new Thickness(0, 15, 0, 4) };
        bedFadeValue = Label($"{bedSettings.FadeSeconds:F1} s", 12, accent, true);
        DockPanel.SetDock(bedFadeValue, Dock.Right);
        fadeLabel.Children.Add(bedFadeValue);
        fadeLabel.Children.Add(Label("FADE TIME", 11, muted, true));
        automation.Children.Add(fadeLabel);
        var fade = new Slider { Minimum = 0.1, Maximum = 5, Value = bedSettings.FadeSeconds, TickFrequency = 0.1 };
        fade.ValueChanged += (_, e) =>
        {
            // Stored rounded to one decimal, so 2.46 becomes 2.5 and the label matches the stored
            // value.
            bedSettings.FadeSeconds = Math.Round(e.NewValue, 1);
            if (bedFadeValue is not null) bedFadeValue.Text = $"{bedSettings.FadeSeconds:F1} s";
        };
        automation.Children.Add(fade);
        root.Children.Add(Card(automation));

        var status = new DockPanel { Margin = new Thickness(2, 0, 0, 4) };
        var dot = Label("●", 13, accent, true);
        dot.Margin = new Thickness(0, 0, 8, 0);
        status.Children.Add(dot);
        // The first status reflects a bed that is already playing when the window opens.
        bedStatus = Label(bedTargetPlaying ? "BED playing · LOOP" : "BED idle", 12, accent);
        status.Children.Add(bedStatus);
        root.Children.Add(status);

        // Saved sizes below 490 × 690 are raised to that size, so a shrunken saved size never
        // opens cramped.
        var window = new Window
        {
            Title = "DalleRio Studio — BED Player",
            Owner = this,
            ShowInTaskbar = false,
            Width = Math.Max(490, bedSettings.Width),
            Height = Math.Max(690, bedSettings.Height),
            MinWidth = 460,
            MinHeight = 540,
            Background = dark,
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Theme references are applied to the element tree first. The shared chrome then wraps the
        // finished window.
        ApplyBedTheme(window, root);
        // BED player uses the shared Studio chrome.
        StudioWindowChrome.Wrap(window, "BED PLAYER");
        // A saved position is used only if it is finite and leaves at least 80 units of the
        // window's corner inside the virtual screen. Otherwise the window centres on its owner, so
        // a position from a detached monitor never puts it off-screen.
        if (double.IsFinite(bedSettings.Left) && double.IsFinite(bedSettings.Top) &&
            bedSettings.Left >= SystemParameters.VirtualScreenLeft &&
            bedSettings.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80 &&
            bedSettings.Top >= SystemParameters.VirtualScreenTop &&
            bedSettings.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80)
        {
            window.Left = bedSettings.Left;
            window.Top = bedSettings.Top;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
        }

        bedUiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        bedUiTimer.Tick += (_, _) =>
        {
            // The bed total is floored at 1 second so the ratio never divides by zero. For
            // example, 45 s into a 90 s bed gives 0.5 and the clock "00:45 / 01:30".
            if (bedReader is not null && bedProgress is not null)
            {
                double max = Math.Max(1, bedReader.TotalTime.TotalSeconds);
                double value = Math.Max(0, bedReader.CurrentTime.TotalSeconds);
                bedProgress.Value = Math.Min(max, value) / max;
                if (bedClock is not null)
                {
                    bedClock.Text = $"{Minutes(value)} / {Minutes(max)}";
                }
            }

            if (bedStatus is null)
            {
                return;
            }

            // The status line follows a fixed priority: hidden window, then armed break, then a
            // BED NOW fade, then held break, then plain manual or target state.
            if (bedWindow?.IsVisible != true)
            {
                bedStatus.Text = bedTargetPlaying ? "BED playing · DOCKED LOOP" : "BED idle";
            }
            else if (talkBreakArmed)
            {
                bedStatus.Text = "TALK BREAK armed — finishing current song";
            }
            else if (talkBreakHolding && bedNowFading)
            {
                // The displayed music level assumes a 3-second fade. After 1.5 s it reads 50%, and
                // once it reaches about zero the status shows plain looping.
                double faded = (DateTime.UtcNow - bedNowFadeStart).TotalSeconds;
                double musicGain = Math.Max(0, 1 - Math.Min(3, faded) / 3);
                bedStatus.Text = musicGain <= 0.001
                    ? "BED playing · LOOP"
                    : $"BED NOW · music fade {(int)Math.Round(musicGain * 100)}%";
            }
            else if (talkBreakHolding)
            {
                bedStatus.Text = "BED playing · LOOP";
            }
            else
            {
                bedStatus.Text = (bedManual || bedTargetPlaying ? "BED playing" : "BED idle") + " · LOOP";
            }
        };
        bedUiTimer.Start();

        // Registered before the builder's own handler, so it runs first. Stopping the timer and
        // clearing the flags lets UpdateBedPlayback fade the bed out. Settings are saved, and the
        // cleared field makes the next ShowBedWindow build a fresh window.
        window.Closed += (_, _) =>
        {
            bedUiTimer?.Stop();
            bedUiTimer = null;

            // Closing the player ends any BED ownership until the window is opened again.
            bedTargetPlaying = false;
            bedManual = false;
            bedAutomaticIdleActive = false;

            SaveBedSettings();
            bedWindow = null;
        };
        // The builder keeps the window's geometry and clears the window's labels when it closes.
        bed.window = window;
        window.Closed += bed.OnClosed;
        bedWindow = window;
        window.Show();

        // The window's parts are built by BedWindowBuilder; the library lists ListBoxItems tagged
        // with their path.
        TextBlock Label(string value, double size = 12, Brush? color = null, bool bold = false) => bed.Label(value, size, color, bold);
        Border Card(UIElement child) => bed.Card(child);
        Button MakeButton(string glyph, string label, Brush color, Action action) => bed.ActionButton(glyph, label, color, action);
        void PopulateBedLibrary() => bed.RefreshLibrary();
        void AddBeds() => bed.AddFiles();
        void RemoveSelectedBed() => bed.RemoveSelected();
        void SelectBedForPlayback(BedLibraryItem item) => bed.SelectBed((string)item.Tag);
    }

    // mm:ss of a number of seconds, for the BED clock.
    private static string Minutes(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss");

    /// <summary>
    /// Binds the window and its controls to the theme resource keys by reference, so a later change
    /// to those resources restyles the open window.
    /// </summary>
    private static void ApplyBedTheme(Window window, DependencyObject root)
    {
        window.SetResourceReference(Control.BackgroundProperty, "ThemeBackground");
        window.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
        Walk(root);

        void Walk(DependencyObject node)
        {
            if (node is TextBlock text)
            {
                // Text at 11 points or smaller takes the muted theme colour. Larger text takes the
                // main foreground.
                text.SetResourceReference(TextBlock.ForegroundProperty, text.FontSize <= 11 ? "ThemeMuted" : "ThemeForeground");
            }
            else if (node is Border border)
            {
                border.SetResourceReference(Border.BackgroundProperty, "ThemePanel");
            }
            else if (node is Button button)
            {
                button.SetResourceReference(Control.BackgroundProperty, "ThemeButton");
                button.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            }
            else if (node is ComboBox combo)
            {
                combo.SetResourceReference(Control.BackgroundProperty, "ThemePanel");
                combo.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            }
            else if (node is ListBox list)
            {
                list.SetResourceReference(Control.BackgroundProperty, "ThemePanel");
                list.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            }
            else if (node is ListBoxItem item)
            {
                item.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            }
            else if (node is ProgressBar bar)
            {
                bar.SetResourceReference(Control.ForegroundProperty, "ThemeAccent");
                bar.SetResourceReference(Control.BackgroundProperty, "ThemeSelection");
            }

            // The walk descends through panel children, a border's single child and any content
            // that is itself an element. Plain text content ends that branch.
            if (node is Panel panel)
            {
                foreach (UIElement child in panel.Children)
                {
                    Walk(child);
                }
            }
            else if (node is Border decoratedBorder && decoratedBorder.Child is not null) Walk(decoratedBorder.Child);
            else if (node is ContentControl { Content: DependencyObject content }) Walk(content);
            else if (node is ScrollViewer { Content: DependencyObject scrollContent }) Walk(scrollContent);
        }
    }

    /// <summary>
    /// Opens the bed once and leaves it in the mixer. Later calls only change the ownership flags.
    /// The gain starts at zero so UpdateBedPlayback fades it in rather than cutting it in.
    /// </summary>
    private void StartBed(bool automatic)
    {
        // A missing or unset file stops here with a hint in the status line, and no flag changes.
        if (!File.Exists(bedSettings.File)) { if (bedStatus is not null) bedStatus.Text = "Select an existing BED audio file."; return; }
        if (bedReader is null)
        {
            AudioFileReader? stream = null;
            try
            {
                stream = new AudioFileReader(bedSettings.File);
                // LoopingBed wraps the reader, and the volume provider is the only input added to
                // the mixer. StopBedNow removes that same object later.
                var gain = new VolumeSampleProvider(new LoopingBed(stream)) { Volume = 0f };
                mixer.AddMixerInput(gain);
                bedReader = stream;
                bedGain = gain;
            }
            catch (Exception ex)
            {
                // On failure the partly opened reader is disposed and the fields stay null, so the
                // next call tries again from scratch.
                stream?.Dispose();
                if (bedStatus is not null) bedStatus.Text = ex.Message;
                return;
            }
        }

        // An automatic start keeps the ownership of a bed that is already playing. A manual start
        // sets bedManual to true. An automatic start from idle sets it to false. An automatic
        // start while already playing leaves it as it was.
        if (!automatic || !bedTargetPlaying)
        {
            bedManual = !automatic;
        }

        if (!automatic)
        {
            bedAutomaticIdleActive = false;
        }
        bedTargetPlaying = true;
        if (bedStatus is not null) bedStatus.Text = automatic ? "AUTO BED playing (loop)" : "MANUAL BED playing (loop)";
    }

    /// <summary>
    /// Only clears the flags. UpdateBedPlayback then fades the gain down and calls StopBedNow when
    /// it reaches silence.
    /// </summary>
    private void StopBed()
    {
        bedTargetPlaying = false;
        bedManual = false;
        bedAutomaticIdleActive = false;
        if (bedStatus is not null) bedStatus.Text = "BED fading out";
    }

    /// <summary>
    /// Tears the bed down at once, with no fade. The input leaves the mixer before its reader is
    /// disposed, and all ownership flags are cleared with it.
    /// </summary>
    private void StopBedNow()
    {
        if (bedGain is not null) { mixer.RemoveMixerInput(bedGain); bedGain = null; }
        bedReader?.Dispose();
        bedReader = null;
        bedTargetPlaying = false;
        bedManual = false;
        bedAutomaticIdleActive = false;
    }

    private void OnBedMusicStarting()
    {
        // A music start belongs to the normal rotation. Release any hold/arm
        // state before the automatic BED can see manual ownership.
        talkBreakHolding = false;
        talkBreakArmed = false;
        // A manual bed keeps playing over new music only when StopManualOnMusic is false. An
        // automatic bed is always sent to fade out.
        if (!bedManual || bedSettings.StopManualOnMusic) StopBed();
    }

    private void CancelTalkBreak()
    {
        talkBreakArmed = false;

        // A held BED is still an active broadcast state; NEXT SONG is required to resume.
        if (talkBreakHolding)
        {
            if (bedStatus is not null) bedStatus.Text = "BED active — press NEXT SONG to resume";
            return;
        }

        if (bedStatus is not null) bedStatus.Text = "Talk Break cancelled";
    }

    // Presenter BED button: manually hand music over to BED and keep BED active.
    private void StartBedNow()
    {
        // A second press during an active hold does nothing, so the fade start time is not reset.
        if (talkBreakHolding && bedTargetPlaying)
        {
            return;
        }
        if (!File.Exists(bedSettings.File))
        {
            if (bedStatus is not null) bedStatus.Text = "Select a BED file first.";
            return;
        }

        // StartBed reports failure by leaving bedTargetPlaying false. In that case no hold state
        // is set.
        StartBed(true);
        if (!bedTargetPlaying)
        {
            return;
        }

        bedAutomaticIdleActive = false;
        talkBreakArmed = false;
        // Holding marks the bed as owned by the break, so UpdateBedPlayback neither auto-starts
        // over it nor clears its target.
        talkBreakHolding = true;
        transitioning = false;
        bedNowFadeStart = DateTime.UtcNow;
        // If music is currently audible, fade it under BED; otherwise keep BED steady.
        bedNowFading = decks[0].Playing || decks[1].Playing;

        if (bedStatus is not null) bedStatus.Text = "BED NOW — music fading out";
    }

    private void ArmTalkBreak()
    {
        // An armed or held break is not armed again.
        if (talkBreakHolding || talkBreakArmed)
        {
            return;
        }

        talkBreakArmed = true;
        // With both decks silent there is no track to wait for. The bed starts at once and the
        // break goes straight to holding, but only if the start succeeded.
        if (!decks[0].Playing && !decks[1].Playing)
        {
            if (!File.Exists(bedSettings.File))
            {
                talkBreakArmed = false;
                return;
            }

            StartBed(true);
            talkBreakHolding = bedTargetPlaying;
            talkBreakArmed = false;
        }

        if (bedStatus is not null)
            bedStatus.Text = talkBreakHolding ? "TALK BREAK — BED playing" : "TALK BREAK armed — BED at end of track";
    }

    /// <summary>
    /// Ends a talk break or an automatic idle bed and brings the music rotation back.
    /// </summary>
    private void ResumeTalkBreak()
    {
        // An automatic idle BED stands down on NEXT SONG and the next track is started.
        if (bedAutomaticIdleActive && !talkBreakHolding && !talkBreakArmed)
        {
            bedAutomaticIdleActive = false;
            bedIdleAutoSuppressed = true;
            StopBed();
            SkipToNext(active);
            return;
        }

        if (!talkBreakHolding && !talkBreakArmed)
        {
            return;
        }

        bool wasHolding = talkBreakHolding;
        talkBreakHolding = false;
        talkBreakArmed = false;
        // Do not let an in-progress BED Now fade override or prolong the resume.
        bedNowFading = false;

        if (wasHolding && rotationStarted)
        {
            // The standby deck becomes the live deck: with deck 0 active, deck 1 resumes. An empty
            // standby deck is loaded first.
            int resume = 1 - active;
            if (decks[resume].Reader is null && !LoadNext(resume))
            {
                // Keep BED active and in its hold state if a queued track cannot be opened.
                talkBreakHolding = true;
                return;
            }

            // The old deck is cleared before the switch. The gains give the new active deck full
            // level and the other zero, so for resume = 1, autoGainA is 0 and autoGainB is 1.
            ClearDeck(active);
            active = resume;
            autoGainA = active == 0 ? 1 : 0;
            autoGainB = active == 1 ? 1 : 0;
            PlayDeck(active);
            PrepareStandby();
        }
        else if (wasHolding)
        {
            // If rotation never started there is no deck to resume, so only the bed fades out.
            StopBed();
        }

        if (bedStatus is not null) bedStatus.Text = "Talk Break finished — normal rotation";
    }

    /// <summary>
    /// Runs the automatic-bed rules and moves the bed gain one step toward its target on each call.
    /// This is the only place a faded bed is disposed.
    /// </summary>
    private void UpdateBedPlayback()
    {
        bool anyMusic = decks[0].Playing || decks[1].Playing;
        if (anyMusic)
        {
            // While any deck plays, the silence clock keeps restarting. The auto delay therefore
            // counts from the moment the music stopped.
            bedSilenceSince = DateTime.UtcNow;
            bedAutoRearmPending = false;
        }
        bool wanted = bedSettings.AutoMode == "Always" || (bedSettings.AutoMode == "MicOnly" && microphoneOn);
        // Automatic starts need a started session and no suppression, armed or held break, or
        // manual ownership.
        bool automaticEligible = bedPlaybackSessionStarted &&
                                 !bedIdleAutoSuppressed &&
                                 !talkBreakArmed &&
                                 !talkBreakHolding &&
                                 !bedManual;
        if (automaticEligible && wanted && !anyMusic && !bedTargetPlaying &&
            (DateTime.UtcNow - bedSilenceSince).TotalSeconds >= bedSettings.DelaySeconds)
        {
            StartBed(true);
            bedAutomaticIdleActive = bedTargetPlaying;
        }
        else if (!(talkBreakArmed || talkBreakHolding || bedManual) && (!wanted || anyMusic))
        {
            bedTargetPlaying = false;
        }

        if (bedGain is null) return;
        float target = bedTargetPlaying ? (float)bedSettings.Volume : 0f;
        // Each call moves the gain by 0.1 / FadeSeconds. With FadeSeconds 2 the step is 0.05, so
        // rising from 0 to a volume of 0.8 takes 16 calls. The 0.1 floor keeps the step finite.
        float step = (float)(0.1 / Math.Max(0.1, bedSettings.FadeSeconds));
        float current = bedGain.Volume;
        // The step is clamped at the target, so the gain never overshoots in either direction.
        bedGain.Volume = current < target ? Math.Min(target, current + step) : Math.Max(target, current - step);
        // Once no longer wanted and faded to near zero, the bed is removed from the mixer and its
        // file closed.
        if (!bedTargetPlaying && bedGain.Volume <= 0.0001f) { StopBedNow(); if (bedStatus is not null) bedStatus.Text = "BED idle"; }
    }

    private string EncoderProfilesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "encoders.json");

    private bool HasOnlineMultiEncoders
    {
        // Reads the session map under the same lock that FeedMultiEncoders uses.
        get { lock (multiSessionsLock) return multiSessions.Values.Any(s => s.State == "ONLINE"); }
    }

    private bool HasActiveMultiEncoders
    {
        get { lock (multiSessionsLock) return multiSessions.Count > 0; }
    }

    /// <summary>
    /// Hands one PCM buffer to every live encoder queue. The same array object goes to each
    /// session.
    /// </summary>
    private void FeedMultiEncoders(byte[] pcm)
    {
        lock (multiSessionsLock)
        {
            foreach (EncoderSession session in multiSessions.Values)
            {
                // Sessions whose queue is marked complete are skipped, since adding to them would
                // throw.
                if (session.Packets.IsAddingCompleted) continue;
                // A full queue gives up one queued packet to make room, and the add is tried once
                // more. A slow encoder therefore loses audio instead of blocking the caller while
                // it holds the lock.
                if (!session.Packets.TryAdd(pcm))
                {
                    session.Packets.TryTake(out _);
                    session.Packets.TryAdd(pcm);
                }
            }
        }
    }
}
