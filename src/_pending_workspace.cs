// PLACEHOLDER: the workspace helper replaces this file with the real code and deletes it.
using System.Windows; using System.Windows.Controls;
namespace DalleRio;
public sealed class WorkspaceSnapshot { public Dictionary<string, PanelPosition>? Positions { get; set; } public List<string>? Floating { get; set; } public bool Locked { get; set; } public Dictionary<string, int>? DockColumns { get; set; } }
public sealed class PanelPosition { public double Left { get; set; } public double Top { get; set; } public double Width { get; set; } public double Height { get; set; } }
internal sealed class FloatingPanel { public Border Panel = null!; public Grid Parent = null!; public Border Placeholder = null!; public Window Window = null!; public int Index; public Thickness Margin; }
public sealed class DesktopState { public Dictionary<string, DesktopRect> Modules { get; set; } = new(); }
public sealed class DesktopRect { public double X { get; set; } public double Y { get; set; } public double W { get; set; } public double H { get; set; } public int? Z { get; set; } public bool Visible { get; set; } = true; }
public sealed record StudioTheme(string Name, string Background, string Panel, string PanelLight, string Accent, string Chrome, string Edge, string Button, string Foreground);
internal static class ConfigurationBackup { public static void SaveSettingsAtomically(string path, string text) => throw new NotImplementedException(); }
public partial class MainWindow {
    private void SaveDesktop() { }
    private DesktopState CaptureDesktopState() => throw new NotImplementedException();
    private void RefreshDesktopModulesMenu() => throw new NotImplementedException();
    private void InstallDialogChrome(Window win, string caption) => throw new NotImplementedException();
    private void InitializeArtwork() { }
    private static System.Net.Http.HttpClient CreateArtworkClient() => new();
}
