/*
 * Replaces a window's system frame with a themed custom title bar. Configure strips the native
 * caption and glass border. Wrap then moves the existing content under a new title row that has a
 * close button, drag handling and maximize handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace DalleRio;

static class StudioWindowChrome
{
    public static void Configure(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = false;
        // A caption height of zero leaves dragging to the title-row handler in Wrap. A 6-unit
        // resize border is kept unless the window's ResizeMode is NoResize.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = window.ResizeMode == ResizeMode.NoResize ? new Thickness(0) : new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
    }

    public static void Wrap(Window window, string caption)
    {
        var content = window.Content as UIElement;
        // The content is detached before it is added to the new root, because an element can have
        // only one parent. Only UIElement content is carried over.
        window.Content = null;
        Configure(window);
        var root = new DockPanel();
        // Resource references keep these brushes following changes to the theme resources at run
        // time.
        root.SetResourceReference(Panel.BackgroundProperty, "ThemeBackground");
        var title = new DockPanel { Height = 40, LastChildFill = true };
        title.SetResourceReference(Panel.BackgroundProperty, "ThemePanel");
        DockPanel.SetDock(title, Dock.Top);
        var close = new Button { Content = "✕", Width = 40, Margin = new Thickness(2) };
        close.SetResourceReference(Control.BackgroundProperty, "ThemeButton");
        close.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
        close.SetResourceReference(Control.BorderBrushProperty, "ThemeAccent");
        close.Click += (_, _) => window.Close();
        DockPanel.SetDock(close, Dock.Right);
        title.Children.Add(close);
        var text = new TextBlock { Text = "DALLERIO STUDIO  /  " + caption, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "ThemeForeground");
        title.Children.Add(text);
        // A double-click toggles maximized only for resizable windows; any other left press starts
        // a drag.
        title.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2 && window.ResizeMode != ResizeMode.NoResize) window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else window.DragMove(); };
        root.Children.Add(title);
        if (content != null) root.Children.Add(content);
        window.Content = root;
        window.Closed += (_, _) =>
        {
            // Detach the content from this chrome wrapper when the window closes.
            if (content != null) root.Children.Remove(content);
        };
    }
}
