/*
 * Turns seven panels of the main window into floating modules on a canvas, and can put them back.
 * EnableDesktop takes each panel out of its parent and leaves a hidden placeholder in its slot. It
 * wraps the panel in a frame with a title drag bar and eight resize thumbs, and places it from a
 * saved rectangle or a built-in default. Dragging snaps to the canvas bounds and to other visible
 * modules, and each finished drag or resize calls SaveDesktop. FitDesktopToViewport sizes the
 * canvas to the scroll viewer, and DisableDesktop reinserts each panel where its placeholder
 * stood. All of these share desktopModules, desktopZ, desktopMoving, layoutLocked and
 * desktopEnabled.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Controls = System.Windows.Controls;
using Input = System.Windows.Input;
using Media = System.Windows.Media;
using Point = System.Windows.Point;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace DalleRio;

public partial class MainWindow : Window {
    /// <summary>
    /// Holds what DisableDesktop needs to undo the move (parent, index, margin, placeholder) and
    /// the wrappers built around the panel. Factory is the built-in rectangle, used by
    /// ResetDesktopToFactory and as the reflow order in FitDesktopToViewport.
    /// </summary>
    private sealed class DesktopModule {
        public required string Key { get; init; }
        public required string Title { get; init; }
        public required Controls.Border Content { get; init; }
        public required Controls.Panel OriginalParent { get; init; }
        public required int OriginalIndex { get; init; }
        public required Thickness OriginalMargin { get; init; }
        public required Controls.Border Placeholder { get; init; }
        public required Controls.Border Frame { get; init; }
        public required Controls.Grid Host { get; init; }
        public required DesktopRect Factory { get; init; }
    }

    /// <summary>
    /// The layout is written when the window closes and read once on load. With no file, the
    /// defaults are used and lastDesktopState stays as it was.
    /// </summary>
    private void InitializeDesktopWorkbench() {
        Closing += (_, _) => SaveDesktop();
        Loaded += (_, _) => {
            try {
                if (!File.Exists(DesktopFile)) {
                    EnableDesktop(null);
                    return;
                }
                // Deserialize returns null for a file holding JSON null, and EnableDesktop then
                // falls back to the default rectangles.
                var saved = JsonSerializer.Deserialize<DesktopState>(File.ReadAllText(DesktopFile));
                lastDesktopState = saved;
                EnableDesktop(saved);
            }
            catch {
                // Corrupt layout files should never prevent the radio from opening.
            }
        };
    }

    private void EnableDesktop(DesktopState? saved) {
        // Repeated calls must not pull panels out a second time, because they are already inside
        // frames.
        if (desktopEnabled) {
            return;
        }

        DockAllPanels();
        // Default canvas rectangles form two rows: the top row starts at Y 16 with height 395, and
        // the bottom row starts at Y 426, which is 16 + 395 + 15. Within a row, X values leave
        // gaps of about 14, for example DECK A ends at 606 and MIXER starts at 620.
        var definitions = new (string Key, string Title, Controls.Border Content, double X, double Y, double W, double H)[] {
            ("deck-a", "DECK A", DeckABorder, 16d, 16d, 590d, 395d),
            ("mixer", "MIXER", MixerPanel, 620d, 16d, 290d, 395d),
            ("deck-b", "DECK B", DeckBBorder, 924d, 16d, 590d, 395d),
            ("mic", "MICROPHONE", MicrophonePanel, 1528d, 16d, 260d, 395d),
            ("library", "MUSIC LIBRARY", LibraryPanel, 16d, 426d, 850d, 520d),
            ("queue", "QUEUE / PLAYLIST", QueuePanel, 880d, 426d, 440d, 520d),
            ("history", "HISTORY / SEARCH", HistoryPanel, 1334d, 426d, 444d, 520d)
        };

        foreach (var definition in definitions) {
            // A panel whose parent is not a Panel is skipped and never becomes a module, so it
            // stays in the docked layout.
            if (definition.Content.Parent is not Controls.Panel parent) {
                continue;
            }

            // The index is read before removal so that the placeholder, and later the restored
            // panel, go back to the same position among their siblings.
            var originalIndex = parent.Children.IndexOf(definition.Content);
            // For the keys defined above, the placeholder is Hidden rather than Collapsed, so its
            // slot keeps its layout space in the docked layout.
            var placeholder = new Controls.Border {
                Visibility = definition.Key == "header" ? Visibility.Collapsed : Visibility.Hidden,
            };
            // Grid row and column and DockPanel dock are copied onto the placeholder.
            // DisableDesktop reads them back from it when it restores the panel.
            if (parent is Controls.Grid) {
                Controls.Grid.SetColumn(placeholder, Controls.Grid.GetColumn(definition.Content));
                Controls.Grid.SetRow(placeholder, Controls.Grid.GetRow(definition.Content));
            }
            if (parent is Controls.DockPanel) {
                Controls.DockPanel.SetDock(placeholder, Controls.DockPanel.GetDock(definition.Content));
            }

            parent.Children.Remove(definition.Content);
            parent.Children.Insert(Math.Min(originalIndex, parent.Children.Count), placeholder);

            // The margin is stored and then zeroed so the panel fills its frame, and
            // DisableDesktop restores it. Visibility is forced to Visible so a panel hidden in the
            // docked layout still appears on the desktop.
            var originalMargin = definition.Content.Margin;
            definition.Content.Margin = new Thickness(0);
            definition.Content.Visibility = Visibility.Visible;

            var title = new Controls.TextBlock {
                Text = definition.Title,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0),
            };
            // A resource reference, unlike a fixed brush, follows theme changes while the module
            // is open.
            title.SetResourceReference(Controls.TextBlock.ForegroundProperty, "ThemeForeground");
            var dragHandle = new Controls.DockPanel {
                Height = definition.Key == "header" ? 22 : 25,
                LastChildFill = true,
            };
            dragHandle.SetResourceReference(Controls.Panel.BackgroundProperty, "StudioChrome");
            dragHandle.Children.Add(title);

            // Row 0 is sized to the drag bar and row 1 takes the remaining height for the panel.
            // The resize thumbs added later span both rows.
            var host = new Controls.Grid();
            if (definition.Key == "header") {
                host.RowDefinitions.Add(new Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Controls.Grid.SetRow(definition.Content, 0);
                host.Children.Add(definition.Content);
            }
            else {
                host.RowDefinitions.Add(new Controls.RowDefinition { Height = GridLength.Auto });
                host.RowDefinitions.Add(new Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                host.Children.Add(dragHandle);
                Controls.Grid.SetRow(definition.Content, 1);
                host.Children.Add(definition.Content);
            }

            var frame = new Controls.Border {
                Child = host,
                BorderBrush = Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(5),
            };
            frame.SetResourceReference(Controls.Border.BackgroundProperty, "ThemeBackground");

            var module = new DesktopModule {
                Key = definition.Key,
                Title = definition.Title,
                Content = definition.Content,
                OriginalParent = parent,
                OriginalIndex = originalIndex,
                OriginalMargin = originalMargin,
                Placeholder = placeholder,
                Frame = frame,
                Host = host,
                Factory = new DesktopRect {
                    X = definition.X,
                    Y = definition.Y,
                    W = definition.W,
                    H = definition.H,
                    Visible = true,
                },
            };
            // Modules are keyed by Key. DisableDesktop clears the dictionary, so each enable
            // builds new frames.
            desktopModules[definition.Key] = module;

            // rect is null when there is no saved state or the key is missing. Each value below
            // then falls back to the default on its own.
            var rect = saved?.Modules.GetValueOrDefault(definition.Key);
            // Minimum sizes are 490×330 for keys starting with deck- and 250×160 for the rest. For
            // example, a saved deck-a width of 300 becomes Math.Max(490, 300) = 490.
            var minWidth = definition.Key == "header" ? 980d : definition.Key.StartsWith("deck-") ? 490d : 250d;
            var minHeight = definition.Key == "header" ? 44d : definition.Key.StartsWith("deck-") ? 330d : 160d;
            frame.MinWidth = minWidth;
            frame.MinHeight = minHeight;
            frame.Width = Math.Max(minWidth, rect?.W ?? definition.W);
            frame.Height = definition.Key == "header" ? minHeight : Math.Max(minHeight, rect?.H ?? definition.H);
            // Saved negative coordinates are clamped to 0 so no module starts above or left of the
            // canvas.
            Controls.Canvas.SetLeft(frame, Math.Max(0, rect?.X ?? definition.X));
            Controls.Canvas.SetTop(frame, Math.Max(0, rect?.Y ?? definition.Y));
            // A saved Z value is used as it is. Otherwise each new frame takes the next counter
            // value, so later definitions stack on top.
            Controls.Panel.SetZIndex(frame, rect?.Z ?? ++desktopZ);
            // A module is shown unless its saved rectangle explicitly marks it not visible.
            frame.Visibility = rect is null || rect.Visible ? Visibility.Visible : Visibility.Collapsed;

            DesktopCanvas.Children.Add(frame);
            // The Preview event tunnels, so a click anywhere inside the module raises it before
            // child controls can handle it. Any click therefore brings the module to the front
            // unless the layout is locked.
            frame.PreviewMouseLeftButtonDown += (_, _) => {
                if (!layoutLocked) {
                    Controls.Panel.SetZIndex(frame, ++desktopZ);
                }
            };

            // The drag records the moving frame, the pointer position in canvas coordinates and
            // the frame's origin. Capturing the mouse keeps MouseMove arriving even when the
            // pointer leaves the narrow bar, and marking the event handled stops it from bubbling
            // to parent elements.
            dragHandle.MouseLeftButtonDown += (_, e) => {
                if (layoutLocked || e.ChangedButton != System.Windows.Input.MouseButton.Left) {
                    return;
                }
                desktopMoving = frame;
                desktopStart = e.GetPosition(DesktopCanvas);
                desktopOrigin = new Point(Controls.Canvas.GetLeft(frame), Controls.Canvas.GetTop(frame));
                dragHandle.CaptureMouse();
                e.Handled = true;
            };
            // Moves for other frames, or after the button was released, are ignored.
            dragHandle.MouseMove += (_, e) => {
                if (desktopMoving != frame || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) {
                    return;
                }
                var point = e.GetPosition(DesktopCanvas);
                // New position = origin + pointer offset, clamped at 0, then snapped. For example,
                // origin (100,50), start (120,60) and pointer (150,40) give left 130 and top 30.
                var left = Math.Max(0, desktopOrigin.X + point.X - desktopStart.X);
                var top = Math.Max(0, desktopOrigin.Y + point.Y - desktopStart.Y);
                var snapped = SnapDesktopPosition(frame, left, top);
                Controls.Canvas.SetLeft(frame, snapped.X);
                Controls.Canvas.SetTop(frame, snapped.Y);
            };
            dragHandle.MouseLeftButtonUp += (_, _) => {
                if (desktopMoving == frame) {
                    // desktopMoving is cleared before ReleaseMouseCapture, so the LostMouseCapture
                    // handler that the release raises finds no drag in progress and does not save
                    // a second time.
                    desktopMoving = null;
                    dragHandle.ReleaseMouseCapture();
                    SaveDesktop();
                }
            };
            // Covers capture taken away by anything other than the button release, so the drag
            // still ends and the position is still saved.
            dragHandle.LostMouseCapture += (_, _) => {
                if (desktopMoving == frame) {
                    desktopMoving = null;
                    SaveDesktop();
                }
            };
            // Resize thumbs go into the frame's host grid, so this call must come after host is
            // set as the frame's child.
            AttachEdgeResize(frame);
        }

        // Saved Z values are restored as they are, so the counter starts above the highest one
        // and a click still brings a module to the front.
        desktopZ = desktopModules.Values.Select(m => Controls.Panel.GetZIndex(m.Frame)).Append(desktopZ).Max();
        desktopEnabled = true;
        // The canvas is refitted whenever the scroll viewer changes size.
        DesktopScroll.SizeChanged += (_, _) => FitDesktopToViewport();
        // The first fit is deferred to Loaded priority so that the viewport has been measured by
        // the time it runs.
        Dispatcher.BeginInvoke(new Action(FitDesktopToViewport), System.Windows.Threading.DispatcherPriority.Loaded);
        DesktopModeMenu.IsChecked = true;
        RefreshDesktopModulesMenu();
        UpperWorkspace.Visibility = Visibility.Collapsed;
        LowerWorkspace.Visibility = Visibility.Collapsed;
        DesktopSurface.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sizes the canvas to the visible width and then grows its height to fit the lowest visible
    /// module. Modules are moved only when one no longer fits horizontally. desktopFitting blocks
    /// nested calls during the pass, and the finally block clears it even if an exception is
    /// thrown.
    /// </summary>
    private void FitDesktopToViewport() {
        if (!desktopEnabled || desktopFitting || desktopModules.Count == 0) {
            return;
        }

        // ViewportWidth can still be small before layout has run, so ActualWidth minus 20 is tried
        // next. If both are under 200, the fit is skipped.
        var viewport = DesktopScroll.ViewportWidth;
        if (viewport < 200) {
            viewport = DesktopScroll.ActualWidth - 20;
        }
        if (viewport < 200) {
            return;
        }

        desktopFitting = true;
        try {
            // Keep the DESIGN coordinates of saved layouts. Only move modules when they would be
            // stranded outside the current viewport, for example after a smaller display change.
            DesktopCanvas.Width = Math.Max(200, viewport - 2);
            var width = DesktopCanvas.Width;
            // Reflow is triggered by any module, visible or hidden, that has a non-finite or
            // negative position or a right edge past the canvas width. Vertical overflow is
            // handled instead by growing the canvas height.
            if (desktopModules.Values.Any(m =>
                    !double.IsFinite(Controls.Canvas.GetLeft(m.Frame)) || !double.IsFinite(Controls.Canvas.GetTop(m.Frame)) ||
                    Controls.Canvas.GetLeft(m.Frame) < 0 || Controls.Canvas.GetTop(m.Frame) < 0 ||
                    Controls.Canvas.GetLeft(m.Frame) + m.Frame.Width > width)) {
                // Flow layout starts at (8,8) with 10 px gaps and follows the default reading
                // order. For example, on a 1000-wide canvas DECK A goes at x 8 and MIXER at 608.
                // DECK B would end at 908 + 590 > 992, so it wraps to y 8 + 395 + 10 = 413.
                double x = 8, y = 8, rowHeight = 0;
                foreach (var module in desktopModules.Values.OrderBy(m => m.Factory.Y).ThenBy(m => m.Factory.X)) {
                    var frame = module.Frame;
                    // Width is capped at the canvas width minus 16 but never drops below MinWidth.
                    var moduleWidth = Math.Min(Math.Max(frame.MinWidth, frame.Width), Math.Max(frame.MinWidth, DesktopCanvas.Width - 16));
                    // The x > 8 test places the first module of each row even when it is wider
                    // than the canvas.
                    if (x > 8 && x + moduleWidth > DesktopCanvas.Width - 8) {
                        x = 8;
                        y += rowHeight + 10;
                        rowHeight = 0;
                    }
                    frame.Width = moduleWidth;
                    Controls.Canvas.SetLeft(frame, x);
                    Controls.Canvas.SetTop(frame, y);
                    x += moduleWidth + 10;
                    rowHeight = Math.Max(rowHeight, frame.Height);
                }
            }
            // Height is the bottom of the lowest visible module plus 12, with a minimum of 200,
            // including when no module is visible. The scroll viewer scrolls to reach anything
            // below the viewport.
            double neededHeight = desktopModules.Values.Where(m => m.Frame.Visibility == Visibility.Visible).Select(m => Controls.Canvas.GetTop(m.Frame) + m.Frame.Height + 12).DefaultIfEmpty(200).Max();
            DesktopCanvas.Height = Math.Max(200, neededHeight);
        }
        finally {
            desktopFitting = false;
        }
    }

    /// <summary>
    /// The snap targets are the canvas edges and, for each other visible module, four edge
    /// positions on each axis: flush with the other module's near and far edges, or abutting them
    /// from either side. For example, with another module at left 300, width 200, a 150-wide frame
    /// dragged to x 507 snaps to 500, which is 7 away.
    /// </summary>
    private Point SnapDesktopPosition(Controls.Border moving, double x, double y) {
        var xTargets = new List<double>{0, DesktopCanvas.Width - moving.Width};
        var yTargets = new List<double>{0, DesktopCanvas.Height - moving.Height};
        foreach (var module in desktopModules.Values) {
            var other = module.Frame;
            if (other == moving || other.Visibility != Visibility.Visible) {
                continue;
            }
            var left = Controls.Canvas.GetLeft(other);
            var top = Controls.Canvas.GetTop(other);
            xTargets.Add(left);
            xTargets.Add(left + other.Width);
            xTargets.Add(left - moving.Width);
            xTargets.Add(left + other.Width - moving.Width);
            yTargets.Add(top);
            yTargets.Add(top + other.Height);
            yTargets.Add(top - moving.Height);
            yTargets.Add(top + other.Height - moving.Height);
        }

        // Only non-negative targets within 13 px count. The closest one wins, ties go to the
        // earlier target because OrderBy is stable, and with no target in range the value is kept.
        double Nearest(IEnumerable<double> targets, double value) =>
            targets.Where(v => v >= 0 && Math.Abs(v - value) <= 13).OrderBy(v => Math.Abs(v - value)).FirstOrDefault(value);
        // The result is then clamped inside the canvas. Math.Max(0, ...) keeps the upper bound
        // valid when the frame is wider or taller than the canvas.
        return new Point(
            Math.Clamp(Nearest(xTargets, x), 0, Math.Max(0, DesktopCanvas.Width - moving.Width)),
            Math.Clamp(Nearest(yTargets, y), 0, Math.Max(0, DesktopCanvas.Height - moving.Height)));
    }

    private void AttachEdgeResize(Controls.Border frame) {
        // Eight 7px invisible handles; edges for orthogonal resizes, corners for diagonal.
        var handles = new (int Horizontal, int Vertical, HorizontalAlignment H, VerticalAlignment V, Input.Cursor Cursor)[] {
            (-1, 0, HorizontalAlignment.Left, VerticalAlignment.Stretch, Input.Cursors.SizeWE),
            (1, 0, HorizontalAlignment.Right, VerticalAlignment.Stretch, Input.Cursors.SizeWE),
            (0, -1, HorizontalAlignment.Stretch, VerticalAlignment.Top, Input.Cursors.SizeNS),
            (0, 1, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, Input.Cursors.SizeNS),
            (-1, -1, HorizontalAlignment.Left, VerticalAlignment.Top, Input.Cursors.SizeNWSE),
            (1, 1, HorizontalAlignment.Right, VerticalAlignment.Bottom, Input.Cursors.SizeNWSE),
            (1, -1, HorizontalAlignment.Right, VerticalAlignment.Top, Input.Cursors.SizeNESW),
            (-1, 1, HorizontalAlignment.Left, VerticalAlignment.Bottom, Input.Cursors.SizeNESW),
        };
        // The empty transparent template gives hit-testable but invisible thumbs. NaN on the
        // stretched axis lets edge thumbs span the whole side, while corner thumbs are 7×7.
        foreach (var (horizontal, vertical, horizontalAlign, verticalAlign, cursor) in handles) {
            var visual = new FrameworkElementFactory(typeof(Controls.Border));
            visual.SetValue(Controls.Border.BackgroundProperty, Media.Brushes.Transparent);
            visual.SetValue(Controls.Border.BorderThicknessProperty, new Thickness(0));
            var handle = new Controls.Primitives.Thumb {
                Background = Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = cursor,
                Template = new Controls.ControlTemplate(typeof(Controls.Primitives.Thumb)) { VisualTree = visual },
                HorizontalAlignment = horizontalAlign,
                VerticalAlignment = verticalAlign,
                Width = horizontal == 0 ? double.NaN : 7,
                Height = vertical == 0 ? double.NaN : 7,
            };
            if (frame.Child is not Controls.Grid resizeHost) {
                continue;
            }
            // Spanning both rows covers the drag bar and the content, and Z index 100 keeps the
            // thumbs above the panel so they receive the mouse.
            Controls.Grid.SetRowSpan(handle, 2);
            Controls.Panel.SetZIndex(handle, 100);
            resizeHost.Children.Add(handle);
            handle.DragDelta += (_, e) => {
                if (layoutLocked || (frame == desktopModules.GetValueOrDefault("header")?.Frame && vertical != 0)) {
                    return;
                }
                var left = Controls.Canvas.GetLeft(frame);
                var top = Controls.Canvas.GetTop(frame);
                var width = frame.Width;
                var height = frame.Height;
                var maxWidth = DesktopCanvas.ActualWidth;
                var maxHeight = DesktopCanvas.ActualHeight;
                if (horizontal < 0) {
                    // Dragging the left edge moves it by dx and keeps the right edge fixed. dx ≥
                    // -left stops at the canvas edge, and dx ≤ width - MinWidth stops at the
                    // minimum width. For example, left 100, width 400, min 250 and change -150
                    // give dx -100, so width 500 at left 0.
                    var dx = Math.Clamp(e.HorizontalChange, -left, width - frame.MinWidth);
                    frame.Width = width - dx;
                    Controls.Canvas.SetLeft(frame, left + dx);
                }
                else if (horizontal > 0) {
                    // The right edge can grow only to the canvas's current actual width, measured
                    // from the frame's left side.
                    var maxNewWidth = Math.Max(frame.MinWidth, maxWidth - left);
                    frame.Width = Math.Clamp(width + e.HorizontalChange, frame.MinWidth, maxNewWidth);
                }
                if (vertical < 0) {
                    // The top edge works like the left edge, keeping the bottom fixed and stopping
                    // at 0 and MinHeight.
                    var dy = Math.Clamp(e.VerticalChange, -top, height - frame.MinHeight);
                    frame.Height = height - dy;
                    Controls.Canvas.SetTop(frame, top + dy);
                }
                else if (vertical > 0) {
                    // The bottom edge is limited by the canvas's current height, which
                    // FitDesktopToViewport derives from the lowest visible module.
                    var maxNewHeight = Math.Max(frame.MinHeight, maxHeight - top);
                    frame.Height = Math.Clamp(height + e.VerticalChange, frame.MinHeight, maxNewHeight);
                }
            };
            // Saves once per resize gesture rather than on every delta.
            handle.DragCompleted += (_, _) => SaveDesktop();
        }
    }

    /// <summary>
    /// Restores the built-in rectangles, shows all modules and restacks them in dictionary order,
    /// then unlocks the layout. The fit that follows may still reflow modules if the default layout
    /// is wider than the viewport, and the result is saved.
    /// </summary>
    private void ResetDesktopToFactory() {
        foreach (var module in desktopModules.Values) {
            var rect = module.Factory;
            module.Frame.Width = rect.W;
            module.Frame.Height = rect.H;
            Controls.Canvas.SetLeft(module.Frame, rect.X);
            Controls.Canvas.SetTop(module.Frame, rect.Y);
            module.Frame.Visibility = Visibility.Visible;
            Controls.Panel.SetZIndex(module.Frame, ++desktopZ);
        }
        layoutLocked = false;
        LockLayoutMenu.IsChecked = false;
        RefreshDesktopModulesMenu();
        FitDesktopToViewport();
        SaveDesktop();
    }

    /// <summary>
    /// Reverses EnableDesktop for each module and then shows the docked workspaces again. The panel
    /// must be removed from its host grid before being inserted elsewhere, because a WPF element
    /// can have only one logical parent.
    /// </summary>
    private void DisableDesktop() {
        if (!desktopEnabled) {
            return;
        }
        // Only keep an in-memory snapshot; leave the file as the user's last saved desktop
        // choice.
        lastDesktopState = CaptureDesktopState();
        foreach (var module in desktopModules.Values) {
            DesktopCanvas.Children.Remove(module.Frame);
            module.Host.Children.Remove(module.Content);
            module.OriginalParent.Children.Remove(module.Placeholder);
            module.Content.Margin = module.OriginalMargin;
            if (module.OriginalParent is Controls.Grid) {
                // Row, column and dock come from the placeholder, where EnableDesktop stored the
                // panel's original values.
                Controls.Grid.SetRow(module.Content, Controls.Grid.GetRow(module.Placeholder));
                Controls.Grid.SetColumn(module.Content, Controls.Grid.GetColumn(module.Placeholder));
            }
            if (module.OriginalParent is Controls.DockPanel) {
                Controls.DockPanel.SetDock(module.Content, Controls.DockPanel.GetDock(module.Placeholder));
            }
            module.OriginalParent.Children.Insert(Math.Min(module.OriginalIndex, module.OriginalParent.Children.Count), module.Content);
        }
        // desktopZ is not reset here, so the next enable continues counting above its old value.
        desktopModules.Clear();
        desktopEnabled = false;
        DesktopModeMenu.IsChecked = false;
        DesktopSurface.Visibility = Visibility.Collapsed;
        UpperWorkspace.Visibility = Visibility.Visible;
        LowerWorkspace.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Re-enabling reuses the in-memory snapshot from DisableDesktop, or the state loaded at
    /// startup.
    /// </summary>
    private void DesktopMode_Click(object sender, RoutedEventArgs e) {
        // IsChecked is updated by WPF before Click.
        if (DesktopModeMenu.IsChecked) EnableDesktop(lastDesktopState); else DisableDesktop();
    }
    /// <summary>
    /// After all modules are shown, the canvas is refitted because it may need more height, and the
    /// layout is saved.
    /// </summary>
    private void DesktopShowAll_Click(object sender, RoutedEventArgs e) {
        if (!desktopEnabled) return;
        foreach (var m in desktopModules.Values) m.Frame.Visibility = Visibility.Visible;
        RefreshDesktopModulesMenu();
        FitDesktopToViewport();
        SaveDesktop();
    }
    /// <summary>
    /// The menu is rebuilt each time it opens so its entries match the current module visibility.
    /// </summary>
    private void DesktopModulesMenu_Opened(object sender, RoutedEventArgs e) { RefreshDesktopModulesMenu(); }
}
