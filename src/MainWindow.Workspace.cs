/*
 * Lets the user rearrange the workbench: panels sharing a Grid can be dragged onto each other to
 * swap columns, and several panels can be moved into owned floating windows that return to their
 * slot when closed. The positions and sizes of floated windows are kept in
 * rememberedPanelPositions and written to a layout JSON file. A fuller snapshot holding positions,
 * floating keys, the lock flag and dock columns is written to an autosave file or to workspace
 * files the user picks. Saving the layout also triggers the autosave, but only after
 * RestoreAutoWorkspace has run and only while neither the main window is closing nor
 * changingWorkspace is set. The layoutLocked flag blocks dragging, floating, docking and closing
 * floated windows, except while changingWorkspace is set or the main window is closing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalleRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// A drag starts only after the pointer moves past the system minimum drag distance from the
    /// press point. A drop is accepted only from another registered panel that sits in the same
    /// Grid parent; the two panels then swap columns and the layout is saved. The drag handlers
    /// pass handledEventsToo as true, so child controls that mark the events handled do not hide
    /// them from the panel.
    /// </summary>
    private void RegisterDockPanel(string key, Border panel)
    {
        dockingPanels[key] = panel;
        panel.AllowDrop = true;
        panel.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (desktopEnabled || layoutLocked || !CanStartDockDrag(panel, e))
                return;
            dockDragStart = e.GetPosition(this);
            dragCandidate = panel;
        };
        panel.PreviewMouseLeftButtonUp += (_, _) => dragCandidate = null;
        panel.PreviewMouseMove += (_, e) =>
        {
            if (desktopEnabled || layoutLocked || !ReferenceEquals(dragCandidate, panel) || e.LeftButton != MouseButtonState.Pressed)
                return;
            if (!CanContinueDockDrag(panel, e))
                return;
            var position = e.GetPosition(this);
            // Both axes must stay under their thresholds for the drag to wait. For example, with a
            // minimum of 4 on each axis, a move of 3 by 2 returns here, while a move of 5 by 0
            // starts the drag.
            if (Math.Abs(position.X - dockDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - dockDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // dragCandidate is cleared before DoDragDrop, which blocks until the drop ends, so
            // later move events from the same press cannot start a second drag.
            dragCandidate = null;
            DragDrop.DoDragDrop(panel, new DataObject(DockDragFormat, key), DragDropEffects.Move);
        };
        panel.AddHandler(UIElement.DragOverEvent, new DragEventHandler((_, e) =>
        {
            if (!e.Data.GetDataPresent(DockDragFormat))
                return;
            var sourceKey = e.Data.GetData(DockDragFormat) as string;
            // Setting Move or None here controls the cursor feedback, and it applies the same
            // conditions that the drop handler checks before swapping.
            e.Effects = !layoutLocked && sourceKey != key && sourceKey is not null &&
                dockingPanels.TryGetValue(sourceKey, out var source) &&
                ReferenceEquals(source.Parent, panel.Parent) && source.Parent is Grid
                ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }), true);
        panel.AddHandler(UIElement.DropEvent, new DragEventHandler((_, e) =>
        {
            if (!e.Data.GetDataPresent(DockDragFormat))
                return;
            // The event is marked handled before the lock check, so a drop onto a locked layout is
            // still consumed and does nothing.
            e.Handled = true;
            if (layoutLocked)
                return;
            var sourceKey = e.Data.GetData(DockDragFormat) as string;
            if (sourceKey is null || sourceKey == key || !dockingPanels.TryGetValue(sourceKey, out var source) ||
                !ReferenceEquals(source.Parent, panel.Parent) || source.Parent is not Grid)
                return;
            // The panels swap only their columns and keep their rows. For example, a source in
            // column 0 dropped on a panel in column 2 ends up in column 2, and the target moves to
            // column 0.
            var originalColumn = Grid.GetColumn(source);
            Grid.SetColumn(source, Grid.GetColumn(panel));
            Grid.SetColumn(panel, originalColumn);
            SaveWorkbenchLayout();
        }), true);
    }

    private void DockAll_Click(object sender, RoutedEventArgs e)
    {
        if (layoutLocked)
            return;
        // The floating windows are closed first, so their Closed handlers put the panels back into
        // their parents before the columns are reset from originalDockColumns.
        DockAllPanels();
        foreach (var (key, panel) in dockingPanels)
            Grid.SetColumn(panel, originalDockColumns[key]);
        SaveWorkbenchLayout();
    }

    private static string WorkspaceFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RadioStudio", "workspaces");
    private static string AutosaveWorkspacePath => Path.Combine(WorkspaceFolder, "autosave-v4.8.rsworkspace");
    private static string LayoutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RadioStudio", "workbench-preview02.json");

    /// <summary>
    /// Saved entries are merged into rememberedPanelPositions, replacing entries with the same key.
    /// A missing, unreadable or malformed file leaves the in-memory positions as they are, and the
    /// window lifecycle hooks are attached either way.
    /// </summary>
    private void InitializeWorkbenchLayout()
    {
        try
        {
            if (File.Exists(LayoutPath))
            {
                var saved = JsonSerializer.Deserialize<Dictionary<string, PanelPosition>>(
                    File.ReadAllText(LayoutPath));
                if (saved is not null)
                    foreach (var pair in saved)
                        rememberedPanelPositions[pair.Key] = pair.Value;
            }
        }
        catch (Exception) {}
        // isMainWindowClosing is set first for two reasons: LockedWindowClosing then lets owned
        // windows close even when the layout is locked, and the following SaveWorkbenchLayout
        // skips a second autosave. The Closed handler writes the layout once more with any
        // positions recorded in between.
        Closing += (_, _) => { isMainWindowClosing = true; SaveAutoWorkspace(); SaveWorkbenchLayout(); };
        Closed += (_, _) => SaveWorkbenchLayout();
    }

    private void RestoreAutoWorkspace()
    {
        // This runs only once per window lifetime, even if called again. It also opens the gate
        // for autosaving in SaveWorkbenchLayout.
        if (workspaceRestored)
            return;
        workspaceRestored = true;
        try
        {
            if (!File.Exists(AutosaveWorkspacePath))
                return;
            // A file whose JSON is null gives no snapshot and is ignored. Read and parse errors
            // are swallowed, so startup continues with the current layout.
            var snapshot = JsonSerializer.Deserialize<WorkspaceSnapshot>(File.ReadAllText(AutosaveWorkspacePath));
            if (snapshot is not null)
                ApplyWorkspace(snapshot);
        }
        catch (Exception) {}
    }

    private void SaveAutoWorkspace()
    {
        try
        {
            Directory.CreateDirectory(WorkspaceFolder);
            // The autosave is written without indentation through
            // ConfigurationBackup.SaveSettingsAtomically, and any failure here is swallowed.
            ConfigurationBackup.SaveSettingsAtomically(AutosaveWorkspacePath, JsonSerializer.Serialize(CaptureWorkspace()));
        }
        catch (Exception) {}
    }

    /// <summary>
    /// Live geometry is refreshed only for the Grid-hosted floating windows. Windows floated out of
    /// a DockPanel are recorded when they close and when CaptureWorkspace runs.
    /// </summary>
    private void SaveWorkbenchLayout()
    {
        try
        {
            foreach (var (key, panel) in floatingPanels)
                rememberedPanelPositions[key] = new PanelPosition
                {
                    Left = panel.Window.Left,
                    Top = panel.Window.Top,
                    Width = panel.Window.Width,
                    Height = panel.Window.Height
                };

            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            File.WriteAllText(LayoutPath, JsonSerializer.Serialize(rememberedPanelPositions));
            // This gate stops an autosave before the saved workspace has been restored, so an
            // early layout change cannot overwrite the autosave file. It also prevents a duplicate
            // save during shutdown or while a workspace is being applied.
            if (workspaceRestored && !isMainWindowClosing && !changingWorkspace)
                SaveAutoWorkspace();
        }
        catch (Exception)
        {
            // Layout persistence must never disrupt a live show.
        }
    }

    /// <summary>
    /// The panel must currently be a child of a Grid. It is replaced there by a placeholder with
    /// the same row, column, child index and margin, and is then hosted in an owned window.
    /// Floating a key that is already floating only activates its existing window.
    /// </summary>
    private void FloatPanel(string key, Border panel, string caption)
    {
        if (desktopEnabled || (layoutLocked && !changingWorkspace))
            return;
        if (floatingPanels.TryGetValue(key, out var existing))
        {
            existing.Window.Activate();
            return;
        }

        if (panel.Parent is not Grid parent)
            return;
        var column = Grid.GetColumn(panel);
        var row = Grid.GetRow(panel);
        var index = parent.Children.IndexOf(panel);
        var margin = panel.Margin;
        parent.Children.Remove(panel);
        var placeholder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(9, 27, 52)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(30, 112, 171)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = margin,
            Child = new TextBlock
            {
                Text = $"{caption}\nFloating window\nClose the floating window to dock it here.",
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.LightSkyBlue,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12)
            }
        };
        Grid.SetColumn(placeholder, column);
        Grid.SetRow(placeholder, row);
        // Math.Min keeps the insert index within range after the removal, so the placeholder takes
        // the panel's place in the child order.
        parent.Children.Insert(Math.Min(index, parent.Children.Count), placeholder);
        // The margin is cleared while the panel is inside the window. The original margin is
        // stored in FloatingPanel and restored when the panel docks back.
        panel.Margin = new Thickness(0);

        var window = new Window
        {
            Title = "Radio Quabenix 4.8 | " + caption,
            Width = 650,
            Height = 570,
            MinWidth = 320,
            MinHeight = 250,
            Background = new SolidColorBrush(Color.FromRgb(4, 13, 30)),
            Foreground = Brushes.White,
            Content = panel,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // A remembered position is used only if it lies near the virtual screen: at most 50 px
        // before its left or top edge and at least 80 px short of its right or bottom edge. On a
        // 0–1920 wide desktop, Left values from -50 up to just under 1840 are accepted; otherwise
        // the window is centred on its owner. Sizes must fall between the minimum and 5000, so a
        // saved width of 300 is ignored.
        if (rememberedPanelPositions.TryGetValue(key, out var saved))
        {
            var left = SystemParameters.VirtualScreenLeft;
            var top = SystemParameters.VirtualScreenTop;
            var right = left + SystemParameters.VirtualScreenWidth;
            var bottom = top + SystemParameters.VirtualScreenHeight;
            if (double.IsFinite(saved.Left) && double.IsFinite(saved.Top) &&
                saved.Left >= left - 50 && saved.Left < right - 80 && saved.Top >= top - 50 && saved.Top < bottom - 80)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = saved.Left;
                window.Top = saved.Top;
            }
            if (double.IsFinite(saved.Width) && saved.Width >= window.MinWidth && saved.Width < 5000)
                window.Width = saved.Width;
            if (double.IsFinite(saved.Height) && saved.Height >= window.MinHeight && saved.Height < 5000)
                window.Height = saved.Height;
        }
        floatingPanels[key] = new FloatingPanel
        {
            Panel = panel,
            Parent = parent,
            Placeholder = placeholder,
            Window = window,
            Index = index,
            Margin = margin
        };
        // The lock check may cancel the close; once the window has really closed, the panel goes
        // back to its slot.
        window.Closing += LockedWindowClosing;
        window.Closed += (_, _) => DockPanelBack(key);
        window.Show();
    }

    private void DockPanelBack(string key)
    {
        // Removing the entry first makes a repeated call for the same key do nothing.
        if (!floatingPanels.Remove(key, out var floating))
            return;
        rememberedPanelPositions[key] = new PanelPosition
        {
            Left = floating.Window.Left,
            Top = floating.Window.Top,
            Width = floating.Window.Width,
            Height = floating.Window.Height
        };
        // The panel is detached from the window before it is reinserted, because a WPF element can
        // have only one logical parent at a time.
        floating.Window.Content = null;
        var parent = floating.Parent;
        parent.Children.Remove(floating.Placeholder);
        floating.Panel.Margin = floating.Margin;
        // The panel goes back at its recorded child index, clamped to the current child count in
        // case the parent has fewer children now.
        parent.Children.Insert(Math.Min(floating.Index, parent.Children.Count), floating.Panel);
        SaveWorkbenchLayout();
    }

    private void FloatLibrary_Click(object sender, RoutedEventArgs e) => FloatPanel("library", LibraryPanel, "Music Library");
    private void FloatQueue_Click(object sender, RoutedEventArgs e) => FloatPanel("queue", QueuePanel, "Queue");
    private void FloatHistory_Click(object sender, RoutedEventArgs e) => FloatPanel("history", HistoryPanel, "History & Search");
    private void RestorePanels_Click(object sender, RoutedEventArgs e)
    {
        if (layoutLocked)
            return;
        DockAllPanels();
    }

    private void DockAllPanels()
    {
        // Both loops close windows from a copied list, because each Closed handler removes its
        // entry from the dictionary being enumerated.
        foreach (var floating in new List<FloatingPanel>(floatingPanels.Values))
            floating.Window.Close();
        foreach (var dock in dockFloatPanels.Values.ToList())
            dock.Window.Close();
    }

    private void FloatMixer_Click(object sender, RoutedEventArgs e) => FloatDockPanel("mixer", MixerPanel, "Mixer");
    private void FloatBroadcast_Click(object sender, RoutedEventArgs e) => FloatDockPanel("broadcast", BroadcastPanel, "Broadcast Control");
    /// <summary>
    /// This variant is for panels hosted in a DockPanel. The placeholder keeps the panel's dock
    /// side, and only the remembered size is restored, so the window always opens centred on its
    /// owner. The Closed handler records the window's geometry and puts the panel back in place of
    /// the placeholder.
    /// </summary>
    private void FloatDockPanel(string key, Border panel, string caption)
    {
        if (desktopEnabled || (layoutLocked && !changingWorkspace))
            return;
        if (dockFloatPanels.TryGetValue(key, out var existing)) { existing.Window.Activate(); return; }
        if (panel.Parent is not DockPanel parent)
            return;
        var index = parent.Children.IndexOf(panel);
        var placeholder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(9, 27, 52)),
            BorderBrush = Brushes.DodgerBlue,
            BorderThickness = new Thickness(1),
            Margin = panel.Margin,
            Padding = new Thickness(8),
            Child = new TextBlock { Text = caption + " (floating)", Foreground = Brushes.LightSkyBlue }
        };
        DockPanel.SetDock(placeholder, DockPanel.GetDock(panel));
        parent.Children.Remove(panel);
        parent.Children.Insert(index, placeholder);
        var window = new Window
        {
            Title = "Radio Quabenix 4.8 | " + caption,
            Width = 700,
            Height = 220,
            MinWidth = 360,
            MinHeight = 150,
            Background = new SolidColorBrush(Color.FromRgb(4, 13, 30)),
            Foreground = Brushes.White,
            Owner = this,
            Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        if (rememberedPanelPositions.TryGetValue(key, out var saved))
        {
            if (double.IsFinite(saved.Width) && saved.Width >= window.MinWidth && saved.Width < 5000) window.Width = saved.Width;
            if (double.IsFinite(saved.Height) && saved.Height >= window.MinHeight && saved.Height < 5000) window.Height = saved.Height;
        }
        dockFloatPanels[key] = (panel, parent, placeholder, window);
        window.Closing += LockedWindowClosing;
        window.Closed += (_, _) =>
        {
            rememberedPanelPositions[key] = new PanelPosition
            {
                Left = window.Left,
                Top = window.Top,
                Width = window.Width,
                Height = window.Height
            };
            window.Content = null;
            // The Remove guard makes reinsertion happen once. Math.Max covers a placeholder that
            // can no longer be found: IndexOf then returns -1 and the panel is inserted at the
            // front.
            if (dockFloatPanels.Remove(key))
            {
                var i = parent.Children.IndexOf(placeholder);
                parent.Children.Remove(placeholder);
                parent.Children.Insert(Math.Max(0, i), panel);
            }
            SaveWorkbenchLayout();
        };
        window.Show();
    }

    private void FloatDeckA_Click(object sender, RoutedEventArgs e) => FloatPanel("deck-a", DeckABorder, "Deck A");
    private void FloatDeckB_Click(object sender, RoutedEventArgs e) => FloatPanel("deck-b", DeckBBorder, "Deck B");
    private void FloatMic_Click(object sender, RoutedEventArgs e) => FloatPanel("mic", MicrophonePanel, "Microphone");

    private void LockLayout_Click(object sender, RoutedEventArgs e)
    {
        // The lock state simply follows the menu item's check state, which the menu toggles before
        // this handler runs.
        layoutLocked = LockLayoutMenu.IsChecked;
    }

    private void LockedWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While the layout is locked, floated windows refuse to close, unless a workspace is being
        // applied or the main window is shutting down.
        if (layoutLocked && !changingWorkspace && !isMainWindowClosing)
            e.Cancel = true;
    }

    /// <summary>
    /// This starts from the remembered positions and overwrites them with the live geometry of
    /// every open floating window of either kind. Floating keys are sorted ordinally so that equal
    /// layouts serialize the same way, and DockColumns records the current Grid column of each
    /// registered panel.
    /// </summary>
    private WorkspaceSnapshot CaptureWorkspace()
    {
        var positions = new Dictionary<string, PanelPosition>(rememberedPanelPositions);
        foreach (var (key, dock) in dockFloatPanels)
            positions[key] = new PanelPosition
            {
                Left = dock.Window.Left,
                Top = dock.Window.Top,
                Width = dock.Window.Width,
                Height = dock.Window.Height
            };
        foreach (var (key, panel) in floatingPanels)
            positions[key] = new PanelPosition
            {
                Left = panel.Window.Left,
                Top = panel.Window.Top,
                Width = panel.Window.Width,
                Height = panel.Window.Height
            };
        return new WorkspaceSnapshot
        {
            Positions = positions,
            Floating = floatingPanels.Keys.Concat(dockFloatPanels.Keys).OrderBy(k => k, StringComparer.Ordinal).ToList(),
            Locked = layoutLocked,
            DockColumns = dockingPanels.ToDictionary(p => p.Key, p => Grid.GetColumn(p.Value))
        };
    }

    private void SaveWorkspaceAs_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(WorkspaceFolder);
        var dialog = new SaveFileDialog
        {
            Title = "Save Workbench workspace",
            Filter = "Radio Quabenix workspace (*.rsworkspace)|*.rsworkspace",
            DefaultExt = ".rsworkspace",
            InitialDirectory = WorkspaceFolder,
            FileName = "My Workspace.rsworkspace"
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Files saved by the user are written indented, unlike the autosave, and any failure
            // is reported in a message box instead of being swallowed.
            var json = JsonSerializer.Serialize(CaptureWorkspace(), new JsonSerializerOptions { WriteIndented = true });
            ConfigurationBackup.SaveSettingsAtomically(dialog.FileName, json);
        }
        catch (Exception exception)
        {
            SettingsVisuals.ShowMessage(this, exception.Message, "Save workspace failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LoadWorkspace_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(WorkspaceFolder);
        var dialog = new OpenFileDialog
        {
            Title = "Load Workbench workspace",
            Filter = "Radio Quabenix workspace (*.rsworkspace)|*.rsworkspace",
            InitialDirectory = WorkspaceFolder
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // JSON that deserializes to null is turned into an InvalidDataException, so it is
            // reported the same way as a parse error.
            var snapshot = JsonSerializer.Deserialize<WorkspaceSnapshot>(File.ReadAllText(dialog.FileName))
                ?? throw new InvalidDataException("Invalid workspace");
            ApplyWorkspace(snapshot);
        }
        catch (Exception exception)
        {
            SettingsVisuals.ShowMessage(this, exception.Message, "Load workspace failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
