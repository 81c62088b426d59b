using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Controls = System.Windows.Controls;

namespace DalleRio;

public partial class MainWindow : Window {
    private sealed class FloatingPanel {
        public required Controls.Border Panel { get; init; }
        public required Controls.Grid Parent { get; init; }
        public required Controls.Border Placeholder { get; init; }
        public required Window Window { get; init; }
        // The child index and margin the panel had in Parent, so docking puts it back in place.
        public required int Index { get; init; }
        public required Thickness Margin { get; init; }
    }

    private void SaveDesktop() {
        // Off the desktop the file stays the user's last saved desktop choice (see DisableDesktop).
        if (!desktopEnabled) {
            return;
        }
        try {
            ConfigurationBackup.SaveSettingsAtomically(DesktopFile, JsonSerializer.Serialize(CaptureDesktopState()));
        }
        catch (Exception) {
            // Layout persistence must never disrupt a live show.
        }
    }

    private DesktopState CaptureDesktopState() {
        return new DesktopState {
            Modules = desktopModules.Values.ToDictionary(m => m.Key, m => new DesktopRect {
                X = Controls.Canvas.GetLeft(m.Frame),
                Y = Controls.Canvas.GetTop(m.Frame),
                W = m.Frame.Width,
                H = m.Frame.Height,
                Z = Controls.Panel.GetZIndex(m.Frame),
                Visible = m.Frame.Visibility == Visibility.Visible,
            }),
        };
    }

    private void RefreshDesktopModulesMenu() {
        // The first item is the view's "show all"; the module items after it are rebuilt, and
        // with the desktop off they stay absent.
        while (DesktopModulesMenu.Items.Count > 1) {
            DesktopModulesMenu.Items.RemoveAt(1);
        }
        if (!desktopEnabled) {
            return;
        }
        foreach (var module in desktopModules.Values) {
            var item = new Controls.MenuItem {
                Header = module.Title,
                IsCheckable = true,
                IsChecked = module.Frame.Visibility == Visibility.Visible,
            };
            // WPF has toggled IsChecked before Click; hidden modules drop out of the canvas height.
            item.Click += (_, _) => {
                module.Frame.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                FitDesktopToViewport();
                SaveDesktop();
            };
            DesktopModulesMenu.Items.Add(item);
        }
    }

    private void InstallDialogChrome(Window win, string caption) {
        StudioWindowChrome.Wrap(win, caption);
    }

    private void InitializeArtwork() {
        Directory.CreateDirectory(ArtworkCache);
    }

    private static HttpClient CreateArtworkClient() {
        return new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }
}
