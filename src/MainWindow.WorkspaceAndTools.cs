/*
 * Restores saved workbench layouts and opens two small tool windows from the main studio window.
 * ApplyWorkspace docks the panels, reloads remembered positions, floats the listed panels again,
 * moves docked panels to saved grid columns and then saves, with a flag raised for the whole
 * rebuild. The reset handler asks first, then passes it a default snapshot unless desktop mode is
 * on. The Loaded handler restores the automatic workspace once and starts a one-second clock. The
 * broadcast monitor and clock-and-timers windows are each held in a field, so while one is open a
 * second request activates it, and each window updates its display with DispatcherTimers.
 */
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TagLib;
using System.Security.AccessControl;
using System.Security.Principal;
using File = System.IO.File;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using DataFormats = System.Windows.DataFormats;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Orientation = System.Windows.Controls.Orientation;

namespace DalleRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the layout from a snapshot. changingWorkspace stays true for the whole rebuild and
    /// is cleared in the finally block even if a step throws. The lock is released before any panel
    /// moves, and the snapshot's lock state is applied only after all moves are done.
    /// </summary>
    private void ApplyWorkspace(WorkspaceSnapshot snapshot)
    {
        changingWorkspace = true;
        try
        {
            layoutLocked = false;
            LockLayoutMenu.IsChecked = false;
            DockAllPanels();
            rememberedPanelPositions.Clear();
            // A null Positions or Floating collection counts as empty. Positions replace the
            // remembered set wholesale because it was cleared just above.
            foreach (var item in snapshot.Positions ?? [])
                rememberedPanelPositions[item.Key] = item.Value;
            foreach (var key in snapshot.Floating ?? [])
            {
                // Keys not listed here are skipped silently. The mixer and broadcast panels go
                // through FloatDockPanel and the others through FloatPanel.
                if (key == "mixer") FloatDockPanel(key, MixerPanel, "Mixer");
                else if (key == "queue") FloatPanel(key, QueuePanel, "Queue");
                else if (key == "library") FloatPanel(key, LibraryPanel, "Music Library");
                else if (key == "history") FloatPanel(key, HistoryPanel, "History & Search");
                else if (key == "broadcast") FloatDockPanel(key, BroadcastPanel, "Broadcast Control");
                else if (key == "deck-a") FloatPanel(key, DeckABorder, "Deck A");
                else if (key == "deck-b") FloatPanel(key, DeckBBorder, "Deck B");
                else if (key == "mic") FloatPanel(key, MicrophonePanel, "Microphone");
            }
            // A column is applied only when the key is a known docking panel, its parent is a
            // Grid, and the index lies in 0..ColumnDefinitions.Count-1. For example, column 3 on a
            // three-column grid is ignored.
            if (snapshot.DockColumns != null)
                foreach (var (key, col) in snapshot.DockColumns)
                    if (dockingPanels.TryGetValue(key, out var panel) && col >= 0
                        && panel.Parent is Grid g && col < g.ColumnDefinitions.Count)
                        Grid.SetColumn(panel, col);
            layoutLocked = snapshot.Locked;
            LockLayoutMenu.IsChecked = layoutLocked;
            // Runs after the lock state is restored, so the saved layout includes it.
            SaveWorkbenchLayout();
        }
        finally { changingWorkspace = false; }
    }

    private void ResetWorkspace_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves the layout untouched.
        if (SettingsVisuals.ShowMessage(this,
            "Restore the original factory workspace layout?\nMusic, audio and server settings will not be changed.",
            "Reset Workspace", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Desktop mode has its own reset path and never builds a snapshot.
        if (desktopEnabled) { ResetDesktopToFactory(); return; }
        // A fresh snapshot carries only its default values, so the layout is rebuilt from them.
        // The starting columns recorded by InitializeGridDocking undo any column swap.
        ApplyWorkspace(new WorkspaceSnapshot { DockColumns = new(originalDockColumns) });
    }

    private void QuabenixWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once. A non-null clock timer means setup already ran, so the
        // workspace is not restored a second time and no duplicate timer is started.
        if (quabenixClockTimer is not null) return;
        RestoreAutoWorkspace();
        quabenixClockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        quabenixClockTimer.Tick += (_, _) =>
        {
            // The clock element is looked up on every tick. If it is not found, the tick does
            // nothing.
            if (FindName("QuabenixClock") is TextBlock clock)
                clock.Text = DateTime.Now.ToString("HH:mm:ss");
        };
        quabenixClockTimer.Start();
        // Fills the clock at once instead of waiting one second for the first tick.
        if (FindName("QuabenixClock") is TextBlock initial)
            initial.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    private static TextBlock MonitorText(string value, int size = 14) => new()
    {
        Text = value, Foreground = Brushes.LightCyan,
        FontSize = size, Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Builds an unowned tool window centred on its owner. Callers set Owner before showing it so
    /// the centring has a reference.
    /// </summary>
    private static Window NewWorkbenchTool(string title, int width, int height) => new()
    {
        Title = "DalleRio Studio | " + title,
        Width = width,
        Height = height,
        MinWidth = 340,
        MinHeight = 260,
        Background = new SolidColorBrush(Color.FromRgb(5, 15, 33)),
        Foreground = Brushes.White,
        WindowStartupLocation = WindowStartupLocation.CenterOwner
    };

    private void OpenBroadcastMonitor_Click(object sender, RoutedEventArgs e)
    {
        // While the field is set, the existing monitor is brought forward rather than duplicated.
        if (broadcastMonitorWindow is not null) { broadcastMonitorWindow.Activate(); return; }
        var status = MonitorText("Loading broadcast status...", 18);
        var log = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.Wrap, Background = new SolidColorBrush(Color.FromRgb(10, 25, 44)),
            Foreground = Brushes.LightSkyBlue, Margin = new Thickness(8)
        };
        var panel = new DockPanel { Margin = new Thickness(12) };
        // The status line is docked to the top. The log, as the last child, fills the rest of the
        // DockPanel.
        DockPanel.SetDock(status, Dock.Top);
        panel.Children.Add(status); panel.Children.Add(log);
        var win = NewWorkbenchTool("Broadcast Monitor", 600, 420);
        win.Owner = this;
        win.Content = panel;
        StudioWindowChrome.Wrap(win, "BROADCAST MONITOR");
        // Every two seconds the BroadcastMonitor object updates the status and log controls it was
        // given. Its OnClosed handler is attached to the window below.
        broadcastMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        var monitor = new BroadcastMonitor { status = status, owner = this, log = log };
        broadcastMonitorTimer.Tick += monitor.OnTick;
        broadcastMonitorTimer.Start();
        broadcastMonitorWindow = win;
        win.Closed += monitor.OnClosed;
        // One immediate refresh, so the window does not show the loading text for the first two
        // seconds.
        monitor.Refresh();
        win.Show();
    }

    private void OpenClockTimers_Click(object sender, RoutedEventArgs e)
    {
        if (clockTimersWindow is not null) { clockTimersWindow.Activate(); return; }

        var localClock = MonitorText("", 26);
        var utcClock = MonitorText("", 16);
        var countdown = MonitorText("Countdown: not running", 20);
        var minutes = new TextBox { Text = "5", Width = 70, Margin = new Thickness(5) };
        minutes.SetResourceReference(Control.BackgroundProperty, "ThemePanel");
        minutes.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
        minutes.SetResourceReference(Control.BorderBrushProperty, "ThemeAccent");
        // These locals are captured by the start, stop and close handlers, so all of them act on
        // the same countdown.
        DispatcherTimer? countdownTimer = null;
        TimeSpan remaining = TimeSpan.Zero;

        var start = new Button { Content = "Start countdown", Margin = new Thickness(5) };
        var stop = new Button { Content = "Stop", Margin = new Thickness(5) };
        foreach (var button in new[] { start, stop })
        {
            button.SetResourceReference(Control.BackgroundProperty, "ThemeButton");
            button.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            button.SetResourceReference(Control.BorderBrushProperty, "ThemeAccent");
            button.Padding = new Thickness(10, 6, 10, 6);
        }

        start.Click += (_, _) =>
        {
            // Parsing uses the current culture. Text that does not parse, or a value of zero or
            // less, only shows a message and leaves any running countdown as it was.
            if (!double.TryParse(minutes.Text, out var value) || value <= 0)
            {
                countdown.Text = "Please enter a valid number of minutes.";
                return;
            }

            remaining = TimeSpan.FromMinutes(value);
            // Stops the previous countdown so that pressing Start again does not leave two timers
            // ticking.
            countdownTimer?.Stop();
            countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick removes one second. For example, 0.5 minutes counts 30 ticks and then
            // shows the finish time, and 0.01 minutes (0.6 s) finishes on the first tick. The hh
            // format shows only the hours component, so 1500 minutes is displayed as 01:00:00
            // after the first ticks.
            countdownTimer.Tick += (_, _) =>
            {
                remaining = remaining.Subtract(TimeSpan.FromSeconds(1));
                if (remaining <= TimeSpan.Zero)
                {
                    countdownTimer.Stop();
                    countdown.Text = "Finished at " + DateTime.Now.ToString("HH:mm:ss");
                }
                else countdown.Text = "Remaining: " + remaining.ToString(@"hh\:mm\:ss");
            };
            countdownTimer.Start();
        };

        // Stop does not reset remaining. The next Start reads the minutes box again.
        stop.Click += (_, _) => { countdownTimer?.Stop(); countdown.Text = "Countdown stopped."; };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(MonitorText("Minutes:"));
        row.Children.Add(minutes);
        row.Children.Add(start);
        row.Children.Add(stop);

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(localClock);
        panel.Children.Add(utcClock);
        panel.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 12) });
        panel.Children.Add(countdown);
        panel.Children.Add(row);
        panel.Children.Add(MonitorText("Timer is informational only. No automatic broadcast actions are enabled."));

        var win = NewWorkbenchTool("Clock & Timers", 480, 360);
        win.Owner = this;
        win.Content = panel;
        StudioWindowChrome.Wrap(win, "CLOCK & TIMERS");
        // The wall clock updates both labels once per second until the window closes.
        clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clockTimer.Tick += (_, _) =>
        {
            localClock.Text = "Local Belgium: " + DateTime.Now.ToString("HH:mm:ss");
            utcClock.Text = "UTC: " + DateTime.UtcNow.ToString("HH:mm:ss");
        };
        clockTimer.Start();
        clockTimersWindow = win;
        // Closing the window stops the wall-clock and countdown timers and clears the field.
        win.Closed += (_, _) => { clockTimer?.Stop(); countdownTimer?.Stop(); clockTimersWindow = null; };
        // Sets both labels at once so they are not blank before the first tick.
        localClock.Text = "Local Belgium: " + DateTime.Now.ToString("HH:mm:ss");
        utcClock.Text = "UTC: " + DateTime.UtcNow.ToString("HH:mm:ss");
        win.Show();
    }
}
