// PLACEHOLDER: the view helper writes MainWindow.xaml with these elements and deletes this file.
using System.Windows.Controls;
namespace DalleRio;
public partial class MainWindow {
    TextBlock HeaderClock = null!, HeaderAppVersion = null!, BroadcastHeader = null!, BroadcastStateBadge = null!, OnAir = null!, Status = null!, MicGainText = null!, MicStatusLabel = null!, DuckSummary = null!, SongA = null!, SongB = null!, TimeA = null!, TimeB = null!;
    Button ConnectButton = null!, MicLockButton = null!, MousePttButton = null!;
    Border DeckABorder = null!, DeckBBorder = null!, MicrophonePanel = null!, LibraryPanel = null!, QueuePanel = null!, HistoryPanel = null!, MixerPanel = null!, BroadcastPanel = null!, DesktopSurface = null!, MicLevelBar = null!;
    Grid UpperWorkspace = null!, LowerWorkspace = null!;
    ScrollViewer DesktopScroll = null!; Canvas DesktopCanvas = null!, WaveformA = null!, WaveformB = null!;
    Slider MasterVolume = null!, MonitorVolume = null!, MicGainSlider = null!, CrossfadeSeconds = null!;
    CheckBox MicOffCheckBox = null!, DuckEnabled = null!;
    TextBox LibrarySearch = null!, GlobalSearch = null!;
    ListBox LibraryList = null!, QueueList = null!, GlobalResults = null!, HistoryList = null!;
    TabControl ListsTabs = null!;
    MenuItem DesktopModeMenu = null!, LockLayoutMenu = null!, DesktopModulesMenu = null!;
    StackPanel EqHost = null!;
}
