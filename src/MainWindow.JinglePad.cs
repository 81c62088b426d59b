/*
 * Builds a pad board of audio jingle slots and plays them through the shared mixer.
 * InitializeJinglePad loads a JSON config holding the slot count, volume and file paths, then
 * builds a toolbar and a wrap panel of slot cards that ShowJinglePadWindow later hosts in a single
 * owned window whose size and position are saved to disk. Playing a slot opens its file with
 * NAudio, converts it to 44.1 kHz stereo, wraps it in a volume stage and adds it to the mixer, and
 * records it in jingleVoices under the slot number. jingleDisplays maps each slot to its progress
 * bar and time text so that stopping a slot and the timer tick can reset or refresh them.
 * InitializeJinglePad must run before the window is shown, because the window's content is the
 * panel it builds.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalleRio;

public partial class MainWindow : Window
{
    private void InitializeJinglePad()
    {
        try
        {
            // If the file is missing, jingleConfig keeps its existing value. A read failure or
            // malformed JSON falls back to a fresh default config.
            if (File.Exists(JingleFile))
                jingleConfig = JsonSerializer.Deserialize<JingleConfig>(File.ReadAllText(JingleFile)) ?? new JingleConfig();
        }
        catch { jingleConfig = new JingleConfig(); }
        // Clamping guards against hand-edited values: a Count of 100 becomes 64, 0 becomes 1, and
        // a Volume of 1.5 becomes 1, so there is always at least one pad and the gain never
        // exceeds unity.
        jingleConfig.Count = Math.Clamp(jingleConfig.Count, 1, 64);
        jingleConfig.Volume = Math.Clamp(jingleConfig.Volume, 0f, 1f);

        var root = new DockPanel { LastChildFill = true, Background = JinglePanel };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 4) };
        DockPanel.SetDock(toolbar, Dock.Bottom);
        root.Children.Add(toolbar);
        toolbar.Children.Add(new TextBlock
        {
            Text = "PADS",
            Foreground = JingleText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        });
        var count = new ComboBox
        {
            Width = 65,
            Foreground = new SolidColorBrush(Color.FromRgb(184, 203, 224)),
            Background = new SolidColorBrush(Color.FromRgb(20, 43, 65)),
            Margin = new Thickness(0, 0, 12, 0),
            ItemContainerStyle = (Style)FindResource("JingleDarkComboItem"),
            Style = (Style)FindResource("JingleDarkCombo")
        };
        foreach (int n in new[] { 4, 8, 12, 16, 24, 32, 48, 64 })
            count.Items.Add(n);
        // A saved count that is not a preset, such as 10, is appended to the end of the list so
        // the combo can still show it as selected.
        if (!count.Items.Contains(jingleConfig.Count)) count.Items.Add(jingleConfig.Count);
        count.SelectedItem = jingleConfig.Count;
        // The handler is attached after SelectedItem is set, so the initial selection does not
        // trigger a save and re-render.
        count.SelectionChanged += (_, _) =>
        {
            if (count.SelectedItem is int n)
            {
                jingleConfig.Count = n;
                SaveJingleConfig();
                // Re-rendering rebuilds only the cards and jingleDisplays and leaves jingleVoices
                // alone, so jingles that are already playing keep playing.
                RenderJinglePads();
            }
        };
        toolbar.Children.Add(count);
        toolbar.Children.Add(new TextBlock
        {
            Text = "VOLUME",
            Foreground = JingleText,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        var volume = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = jingleConfig.Volume,
            Width = 130,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each change pushes the new gain to every live voice at once and rewrites the config
        // file, so dragging the slider saves many times.
        volume.ValueChanged += (_, _) =>
        {
            jingleConfig.Volume = (float)volume.Value;
            foreach (var voice in jingleVoices.Values)
                voice.Gain.Volume = jingleConfig.Volume;
            SaveJingleConfig();
        };
        toolbar.Children.Add(volume);
        var stopAll = new Button
        {
            Content = "STOP ALL",
            Margin = new Thickness(16, 0, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            Style = JingleStopStyle,
            Focusable = false
        };
        stopAll.Click += (_, _) => StopAllJingles();
        toolbar.Children.Add(stopAll);
        // RenderJinglePads fills this panel. Horizontal scrolling is disabled, so the WrapPanel
        // wraps its cards to the viewport width instead of growing sideways.
        jingleButtons = new WrapPanel { Margin = new Thickness(8) };
        // This is added last, so with LastChildFill it takes all the space left above the toolbar
        // docked at the bottom.
        root.Children.Add(new ScrollViewer
        {
            Content = jingleButtons,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        // The panel is created here without a parent. ShowJinglePadWindow later makes it the
        // content of the pad window.
        JinglePadPanel = new Border { Child = root, Background = JinglePanel, Visibility = Visibility.Visible };
        ApplyJingleTheme();
        RenderJinglePads();
        // The tick drives UpdateJinglePads for the whole window lifetime. On closing, the timer is
        // stopped and the config is written one last time.
        jingleTimer.Tick += (_, _) => UpdateJinglePads();
        jingleTimer.Start();
        Closing += (_, _) =>
        {
            jingleTimer.Stop();
            SaveJingleConfig();
        };
    }
    /// <summary>
    /// Replaces the fixed toolbar brushes with dynamic theme resource references. Only StackPanels
    /// that are direct children of the root are visited, which means the toolbar; the slider is
    /// left as it is, and the cards get their own references in RenderJinglePads. The method does
    /// nothing if it is called before JinglePadPanel exists.
    /// </summary>
    private void ApplyJingleTheme()
    {
        if (JinglePadPanel is null) return;
        JinglePadPanel.SetResourceReference(Border.BackgroundProperty, "ThemeBackground");
        if (JinglePadPanel.Child is DockPanel root)
        {
            root.SetResourceReference(Panel.BackgroundProperty, "ThemeBackground");
            foreach (var child in root.Children.OfType<StackPanel>())
            {
                foreach (var control in child.Children.OfType<UIElement>())
                {
                    if (control is TextBlock text) text.SetResourceReference(TextBlock.ForegroundProperty, "ThemeForeground");
                    if (control is ComboBox combo)
                    {
                        combo.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
                        combo.SetResourceReference(Control.BackgroundProperty, "ThemePanel");
                    }
                    if (control is Button button)
                    {
                        button.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
                        button.SetResourceReference(Control.BackgroundProperty, "ThemeButton");
                    }
                }
            }
        }
    }

    private void JinglePadWindow_Click(object sender, RoutedEventArgs e)
    {
        ShowJinglePadWindow();
    }

    /// <summary>
    /// Keeps at most one pad window. An existing window is restored if it is minimized, then shown
    /// and activated instead of being recreated.
    /// </summary>
    private void ShowJinglePadWindow()
    {
        if (jinglePadWindow is not null)
        {
            if (jinglePadWindow.WindowState == WindowState.Minimized)
                jinglePadWindow.WindowState = WindowState.Normal;
            jinglePadWindow.Show();
            jinglePadWindow.Activate();
            return;
        }

        // Because the main window is its Owner and it is hidden from the taskbar, the pad window
        // stays above the main window and is minimized and closed along with it.
        var pad = new Window
        {
            Title = "AlbeDex — Jingle Pad",
            Owner = this,
            Width = 880,
            Height = 550,
            MinWidth = 430,
            MinHeight = 270,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = JinglePanel,
            Foreground = JingleText,
            Content = JinglePadPanel
        };
        pad.SetResourceReference(Control.BackgroundProperty, "ThemeBackground");
        pad.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
        StudioWindowChrome.Wrap(pad, "JINGLE PAD");
        try
        {
            if (File.Exists(JingleWindowFile))
            {
                var placement = JsonSerializer.Deserialize<JingleWindowPlacement>(
                    File.ReadAllText(JingleWindowFile));
                if (placement is not null)
                {
                    // Saved sizes are held between the minimum size and the work area. For
                    // example, a width of 5000 on a 1920-wide area becomes 1920, and a width of
                    // 200 becomes 430.
                    pad.Width = Math.Clamp(placement.Width, pad.MinWidth,
                        SystemParameters.WorkArea.Width);
                    pad.Height = Math.Clamp(placement.Height, pad.MinHeight,
                        SystemParameters.WorkArea.Height);
                    var area = SystemParameters.WorkArea;
                    // The saved position is used only if the top-left corner lies inside the work
                    // area with at least 100 by 60 pixels before the right and bottom edges. A
                    // Left of 1850 on an area ending at 1920 fails this test, so the window stays
                    // centred on its owner. NaN or infinite values from the file are rejected
                    // first.
                    if (double.IsFinite(placement.Left) && double.IsFinite(placement.Top) &&
                        placement.Left >= area.Left && placement.Top >= area.Top &&
                        placement.Left + 100 < area.Right && placement.Top + 60 < area.Bottom)
                    {
                        // Left and Top take effect only when the startup location is Manual.
                        pad.WindowStartupLocation = WindowStartupLocation.Manual;
                        pad.Left = placement.Left;
                        pad.Top = placement.Top;
                    }
                }
            }
        }
        catch { }
        // On close the placement is saved. Any failure to write it is ignored so that closing
        // still succeeds.
        pad.Closed += (_, _) =>
        {
            try
            {
                var placement = new JingleWindowPlacement
                {
                    Left = pad.Left,
                    Top = pad.Top,
                    Width = pad.Width,
                    Height = pad.Height
                };
                Directory.CreateDirectory(Path.GetDirectoryName(JingleWindowFile)!);
                File.WriteAllText(JingleWindowFile,
                    JsonSerializer.Serialize(placement));
            }
            catch { }
            // Detaching the shared panel is required: it would otherwise remain the logical child
            // of the closed window, and assigning it as the Content of the next window would
            // throw. Clearing the field makes the next show build a new window.
            pad.Content = null;
            jinglePadWindow = null;
        };
        jinglePadWindow = pad;
        pad.Show();
    }
    /// <summary>
    /// Creates the folder if needed and overwrites the file with the current config. Any failure is
    /// swallowed.
    /// </summary>
    private void SaveJingleConfig()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(JingleFile)!);
            File.WriteAllText(JingleFile, JsonSerializer.Serialize(jingleConfig));
        }
        catch { /* Jingle settings are helpful, but never worth disturbing Studio. */ }
    }

    /// <summary>
    /// Builds a Button style at runtime by substituting the three placeholders in the XAML text and
    /// parsing the result. Each argument must be a value that XAML accepts for a brush, such as
    /// "#1E3A56"; anything else makes Parse throw. The template binds Background, so resource
    /// references set on a button still apply. The hover trigger repaints the Surface border, while
    /// the pressed and disabled triggers only lower its opacity.
    /// </summary>
    private static Style JingleButtonStyle(string background, string foreground, string hover)
    {
        string xaml = """
            <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                   xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                   TargetType="{x:Type Button}">
              <Setter Property="Background" Value="BG_COLOR"/>
              <Setter Property="Foreground" Value="FG_COLOR"/>
              <Setter Property="BorderThickness" Value="0"/>
              <Setter Property="Cursor" Value="Hand"/>
              <Setter Property="FontWeight" Value="SemiBold"/>
              <Setter Property="Template">
                <Setter.Value>
                  <ControlTemplate TargetType="{x:Type Button}">
                    <Border x:Name="Surface" Background="{TemplateBinding Background}"
                            CornerRadius="5" Padding="3">
                      <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
                    </Border>
                    <ControlTemplate.Triggers>
                      <Trigger Property="IsMouseOver" Value="True">
                        <Setter TargetName="Surface" Property="Background" Value="HOVER_COLOR"/>
                      </Trigger>
                      <Trigger Property="IsPressed" Value="True">
                        <Setter TargetName="Surface" Property="Opacity" Value="0.72"/>
                      </Trigger>
                      <Trigger Property="IsEnabled" Value="False">
                        <Setter TargetName="Surface" Property="Opacity" Value="0.4"/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </Setter.Value>
              </Setter>
            </Style>
            """;
        xaml = xaml.Replace("BG_COLOR", background).Replace("FG_COLOR", foreground)
            .Replace("HOVER_COLOR", hover);
        return (Style)System.Windows.Markup.XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Throws away and rebuilds every card. Files is padded with nulls up to Count but never
    /// trimmed, so when the count is lowered the assignments of the higher slots are kept and
    /// reappear when it is raised again.
    /// </summary>
    private void RenderJinglePads()
    {
        if (jingleButtons is null) return;
        jingleButtons.Children.Clear();
        jingleDisplays.Clear();
        while (jingleConfig.Files.Count < jingleConfig.Count) jingleConfig.Files.Add(null);

        for (int slot = 0; slot < jingleConfig.Count; slot++)
        {
            // The loop variable is copied because every iteration of a C# for loop shares one
            // variable; lambdas capturing slot would all see its final value, Count.
            int index = slot;
            var card = new Border
            {
                Width = 160,
                Margin = new Thickness(5),
                Padding = new Thickness(9),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromRgb(24, 49, 74)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(49, 91, 124)),
                BorderThickness = new Thickness(1)
            };
            var panel = new StackPanel();
            card.Child = panel;
            var title = new TextBlock
            {
                Text = JingleTitle(slot),
                Foreground = JingleText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 12,
                Margin = new Thickness(1, 0, 1, 8),
                ToolTip = JingleTitle(slot)
            };
            panel.Children.Add(title);

            var row = new Grid { Height = 34 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var play = new Button
            {
                Content = "▶",
                Style = JinglePlayStyle,
                Margin = new Thickness(0, 0, 4, 0),
                Focusable = false,
                ToolTip = "Play jingle"
            };
            play.Click += (_, _) => PlayJingle(index);
            var stop = new Button
            {
                Content = "■",
                Style = JingleStopStyle,
                Margin = new Thickness(2, 0, 2, 0),
                Focusable = false,
                ToolTip = "Stop this jingle"
            };
            stop.Click += (_, _) => StopJingle(index);
            var edit = new Button
            {
                Content = "•••",
                Style = JingleEditStyle,
                Margin = new Thickness(4, 0, 0, 0),
                Focusable = false,
                ToolTip = "Assign audio file"
            };
            edit.Click += (_, _) => AssignJingle(index);
            Grid.SetColumn(play, 0); Grid.SetColumn(stop, 1); Grid.SetColumn(edit, 2);
            row.Children.Add(play); row.Children.Add(stop); row.Children.Add(edit);
            panel.Children.Add(row);
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 5,
                Margin = new Thickness(1, 9, 1, 5),
                Foreground = new SolidColorBrush(Color.FromRgb(85, 215, 228)),
                Background = new SolidColorBrush(Color.FromRgb(45, 76, 101)),
                BorderThickness = new Thickness(0)
            };
            // JingleTimeDisplay opens the audio file to read its length, so each render opens one
            // file per assigned pad.
            var time = new TextBlock
            {
                Text = JingleTimeDisplay(index, 0),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(157, 190, 214)),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            panel.Children.Add(progress);
            panel.Children.Add(time);
            // The display entry is keyed by slot, and StopJingle uses it through the Bar and Time
            // elements.
            jingleDisplays[index] = (title, progress, time);
            // These references override the fixed colours set above, so the cards follow the
            // active theme.
            card.SetResourceReference(Border.BackgroundProperty, "ThemePanel");
            card.SetResourceReference(Border.BorderBrushProperty, "StudioEdge");
            title.SetResourceReference(TextBlock.ForegroundProperty, "ThemeForeground");
            time.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMuted");
            progress.SetResourceReference(Control.ForegroundProperty, "ThemeAccent");
            progress.SetResourceReference(Control.BackgroundProperty, "ThemeSelection");
            foreach (var pad in new[] { play, stop, edit })
            {
                pad.SetResourceReference(Control.BackgroundProperty, "ThemeButton");
                pad.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            }
            jingleButtons.Children.Add(card);
        }
    }

    /// <summary>
    /// ElementAtOrDefault returns null past the end of the list, so an out-of-range slot shows the
    /// placeholder. Slot 0 with no file shows "PAD 1 · Empty", and a path ending in intro.mp3 shows
    /// "intro".
    /// </summary>
    private string JingleTitle(int i)
    {
        string? file = jingleConfig.Files.ElementAtOrDefault(i);
        return string.IsNullOrWhiteSpace(file) ? $"PAD {i + 1} · Empty" : Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>
    /// If the dialog is cancelled, nothing changes. Any voice in the slot is stopped first, so the
    /// old reader is disposed before the path is replaced. The list is padded so that the slot
    /// index is always valid.
    /// </summary>
    private void AssignJingle(int slot)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Choose audio for pad {slot + 1}",
            Filter = "Audio files|*.mp3;*.wav;*.wma;*.aiff;*.aif;*.m4a;*.aac|All files|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        StopJingle(slot);
        while (jingleConfig.Files.Count <= slot) jingleConfig.Files.Add(null);
        jingleConfig.Files[slot] = dialog.FileName;
        SaveJingleConfig();
        RenderJinglePads();
    }

    /// <summary>
    /// Pressing play on a slot that is already playing restarts it from the beginning. Different
    /// slots play together through the mixer. A voice is recorded only after it has been added to
    /// the mixer, and if setup fails the reader is disposed and the error is shown in the status
    /// text.
    /// </summary>
    private void PlayJingle(int slot)
    {
        StopJingle(slot);
        string? path = jingleConfig.Files.ElementAtOrDefault(slot);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Status.Text = $"Jingle pad {slot + 1}: assign an existing audio file first.";
            return;
        }

        AudioFileReader? reader = null;
        try
        {
            reader = new AudioFileReader(path);
            ISampleProvider provider = ToMixerFormat(reader);
            var gain = new VolumeSampleProvider(provider) { Volume = jingleConfig.Volume };
            mixer.AddMixerInput(gain);
            // Provider and Gain refer to the same object: StopJingle removes the voice by
            // Provider, and the volume slider changes it through Gain.
            jingleVoices[slot] = new JingleVoice { Reader = reader, Provider = gain, Gain = gain };
            Status.Text = "Jingle: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            reader?.Dispose();
            Status.Text = "Jingle playback failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Brings every input to one format. Mono is duplicated into two channels and anything beyond
    /// stereo throws, which PlayJingle catches. Resampling comes after the channel step, so a 48
    /// kHz mono file becomes stereo and then 44.1 kHz.
    /// </summary>
    private static ISampleProvider ToMixerFormat(ISampleProvider provider)
    {
        if (provider.WaveFormat.Channels == 1)
            provider = new MonoToStereoSampleProvider(provider);
        else if (provider.WaveFormat.Channels != 2)
            throw new NotSupportedException("Only mono/stereo audio is supported.");
        if (provider.WaveFormat.SampleRate != 44100)
            provider = new WdlResamplingSampleProvider(provider, 44100);
        return provider;
    }

    /// <summary>
    /// Detaches the voice from the mixer before disposing its reader, so the mixer no longer pulls
    /// samples from it at that point. For an idle slot nothing happens to the audio, but the
    /// display is still reset to zero.
    /// </summary>
    private void StopJingle(int slot)
    {
        if (jingleVoices.Remove(slot, out var voice))
        {
            mixer.RemoveMixerInput(voice.Provider);
            voice.Reader.Dispose();
        }
        if (jingleDisplays.TryGetValue(slot, out var display))
        {
            display.Bar.Value = 0;
            display.Time.Text = JingleTimeDisplay(slot, 0);
        }
    }

    private void StopAllJingles()
    {
        // The keys are copied to an array first, because StopJingle removes entries and changing a
        // Dictionary while enumerating it throws.
        foreach (int slot in jingleVoices.Keys.ToArray()) StopJingle(slot);
    }

    /// <summary>
    /// Floors the value to whole seconds: 75.9 gives "01:15" and 3725 gives "01:02:05". NaN,
    /// infinite or negative input gives "00:00".
    /// </summary>
    private static string FormatJingleTime(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        var time = TimeSpan.FromSeconds(Math.Floor(seconds));
        return time.TotalHours >= 1 ? time.ToString(@"hh\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Returns "elapsed / total". It reopens the file on every call to read TotalTime, and returns
    /// zeros for an empty slot, a missing file or one that cannot be read.
    /// </summary>
    private string JingleTimeDisplay(int slot, double elapsedSeconds)
    {
        string? path = jingleConfig.Files.ElementAtOrDefault(slot);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "00:00 / 00:00";
        try
        {
            using var reader = new AudioFileReader(path);
            return FormatJingleTime(elapsedSeconds) + " / " + FormatJingleTime(reader.TotalTime.TotalSeconds);
        }
        catch { return "00:00 / 00:00"; }
    }
}
