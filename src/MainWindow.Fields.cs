/*
 * Holds all of MainWindow's instance state, grouped by feature: settings and library data, timers,
 * the audio graph, decks, microphone and ducking, the broadcast and its diagnostics, encoder
 * sessions, tool windows, jingles, the BED player and the workspace layout. Some fields are shared
 * with background threads. multiSessions is guarded by multiSessionsLock, the PCM diagnostic files
 * by pcmDiagnosticLock, and metadata sends by metadataLock. broadcasting and streamConfirmed are
 * volatile so their writes are seen across threads without a lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DalleRio;

// The window's state, in one place. The constructor and Initialize* methods assign the rest.
public partial class MainWindow
{
    // Settings, bindings and data.
    private StudioSettings settings = new();
    /// <summary>
    /// Starts from DefaultBindings() and is never replaced, since the field is readonly.
    /// </summary>
    private readonly Dictionary<string, string> bindings = DefaultBindings();
    private SqliteConnection db;
    private string dbFile;
    private List<Song> library = new();
    private List<Song> queue = new();
    private List<QueueEntry> queueEntries = new();
    private List<HistoryEntry> history = new();
    private bool shuttingDown;

    // Timers, with the intervals their users state.
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// 20 ms gives 50 ticks per second.
    /// </summary>
    private readonly DispatcherTimer duckTimer = new() { Interval = TimeSpan.FromMilliseconds(20) };
    private readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer micMeterTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer onAirClock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer broadcastDiagnosticsTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer micDuckSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly DispatcherTimer jingleTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    // Audio: the mixer, the output and the tap between them.
    private MixingSampleProvider mixer;
    private WaveOutEvent output;
    private BroadcastTapProvider broadcastTap;
    private readonly Equalizer generalEq = new();
    private float onlineOutputGain = 1f;
    private float localOutputGain = 1f;

    // Decks and the rotation.
    private readonly Deck[] decks = { new(), new() };
    private int active;
    private int lastManualDeck;
    private bool rotationStarted;
    private bool transitioning;
    private float autoGainA = 1f;
    private float autoGainB = 1f;
    /// <summary>
    /// One peak array per deck, both starting empty.
    /// </summary>
    private readonly float[][] peaks = { Array.Empty<float>(), Array.Empty<float>() };
    /// <summary>
    /// One slot per deck; a slot is null when it holds no source.
    /// </summary>
    private readonly CancellationTokenSource?[] waveformCancel = new CancellationTokenSource?[2];
    private readonly DateTime[] lastWaveDraw = new DateTime[2];
    /// <summary>
    /// One brush per deck, in the same order as decks.
    /// </summary>
    private readonly Brush[] waveBrushes = { new SolidColorBrush(Color.FromRgb(36, 207, 255)), new SolidColorBrush(Color.FromRgb(255, 179, 66)) };
    private Adorner? queueDropMarker;
    private Point queueDragStart;
    private QueueEntry? queueDragEntry;

    // Microphone and ducking.
    private bool micAllowed = true;
    private bool micLocked;
    private bool pushToTalk;
    private bool microphoneOn;
    private float microphonePeak;
    private WaveInEvent? microphone;
    private BufferedWaveProvider? microphoneBuffer;
    private VoiceProcessorProvider? voiceProcessor;
    private VolumeSampleProvider? microphoneGain;
    private MicCaptureProvider? micCapture;
    private double duckGain = 1;
    private DateTime lastDuckUpdateUtc = DateTime.UtcNow;
    private DateTime lastVoiceUtc;
    private bool micDuckUiReady;
    private bool micDuckTimerSubscribed;
    private bool duckDialogLoading;
    private Window? duckSettingsWindow;

    // Broadcast.
    private volatile bool broadcasting;
    /// <summary>
    /// Volatile, like broadcasting, so a write on one thread is visible to reads on others without
    /// a lock.
    /// </summary>
    private volatile bool streamConfirmed;
    private bool broadcastStopping;
    private bool wasStreamConfirmed;
    /// <summary>
    /// Null until a queue is created.
    /// </summary>
    private BlockingCollection<byte[]>? audioPackets;
    private CancellationTokenSource? broadcastCancel;
    private TcpClient? icecastClient;
    private TcpClient? shoutcastClient;
    private string icecastPassword = "";
    private string shoutcastPassword = "";
    /// <summary>
    /// These counters are 64-bit, so large byte and sample totals do not overflow.
    /// </summary>
    private long broadcastPcmBytes;
    private long broadcastNonSilentSamples;
    private long broadcastDroppedPackets;
    private long broadcastEncodedBytes;
    private DateTime broadcastStartedUtc;
    private DateTime? onAirStartedUtc;
    private string lastMetadataSent = "";
    /// <summary>
    /// A count of 1 lets only one holder in at a time, and unlike lock it can be awaited.
    /// </summary>
    private readonly SemaphoreSlim metadataLock = new(1, 1);
    private string diagnosticMp3Path = "";
    private readonly object pcmDiagnosticLock = new();
    private FileStream? pcmDiagnosticFile;
    private long pcmDiagnosticBytes;
    private FileStream? rawMixerDiagnosticFile;
    private long rawMixerDiagnosticBytes;
    private long rawMixerInvalidSamples;
    private long rawMixerClippedSamples;
    private long rawMixerPeakMilli;

    // Encoders and the broadcast center.
    private List<EncoderProfile> encoderProfiles = new();
    /// <summary>
    /// Keyed by encoder profile Id, so each profile has at most one live session.
    /// </summary>
    private readonly Dictionary<string, EncoderSession> multiSessions = new();
    /// <summary>
    /// Guards multiSessions, which is reached from both the UI thread and encoder tasks.
    /// </summary>
    private readonly object multiSessionsLock = new();
    /// <summary>
    /// Holds the open Broadcast Center, if any.
    /// </summary>
    private Window? broadcastCenterWindow;
    private StackPanel? encoderListPanel;
    private TextBlock? encoderSummary;

    // Tool windows.
    private Window? broadcastMonitorWindow;
    private DispatcherTimer? broadcastMonitorTimer;
    private Window? clockTimersWindow;
    private DispatcherTimer? clockTimer;
    private DateTimeOffset? countdownEnd;
    private TimeSpan countdownDuration;
    private DispatcherTimer? quabenixClockTimer;

    // Jingle pad.
    private static readonly string JingleFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "jingles.json");
    /// <summary>
    /// Stored beside jingles.json in the same RadioStudio folder under LocalApplicationData.
    /// </summary>
    private static readonly string JingleWindowFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "jingle-window.json");
    private JingleConfig jingleConfig = new();
    private readonly Dictionary<int, JingleVoice> jingleVoices = new();
    /// <summary>
    /// Each jingle slot number maps to its title, progress bar and time labels.
    /// </summary>
    private readonly Dictionary<int, (TextBlock Title, ProgressBar Bar, TextBlock Time)> jingleDisplays = new();
    private WrapPanel? jingleButtons;
    private Border? JinglePadPanel;
    private Window? jinglePadWindow;

    // BED player.
    private BedSettings bedSettings = new();
    private AudioFileReader? bedReader;
    private VolumeSampleProvider? bedGain;
    private bool bedTargetPlaying;
    private bool bedManual;
    private bool bedAutomaticIdleActive;
    private bool bedIdleAutoSuppressed;
    private bool bedAutoRearmPending;
    private bool bedPlaybackSessionStarted;
    private bool bedNowFading;
    private DateTime bedNowFadeStart;
    /// <summary>
    /// Starts at construction time, not at the first silence.
    /// </summary>
    private DateTime bedSilenceSince = DateTime.UtcNow;
    private bool talkBreakArmed;
    private bool talkBreakHolding;
    private Window? bedWindow;
    private DispatcherTimer? bedUiTimer;
    private TextBlock? bedStatus;
    private TextBlock? bedFileLabel;
    private TextBlock? bedClock;
    private ProgressBar? bedProgress;
    private TextBlock? bedVolumeValue;
    private TextBlock? bedFadeValue;

    // Workspace, floating panels and the desktop.
    private const string DockDragFormat = "DalleRio.DockPanel";
    /// <summary>
    /// Shares the RadioStudio folder with the jingle files.
    /// </summary>
    private static readonly string DesktopFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "desktop.json");
    private readonly Dictionary<string, Border> dockingPanels = new();
    private readonly Dictionary<string, int> originalDockColumns = new();
    private readonly Dictionary<string, FloatingPanel> floatingPanels = new();
    /// <summary>
    /// Each entry keeps the panel, its former parent, the placeholder left in its place and the
    /// window that now holds it.
    /// </summary>
    private readonly Dictionary<string, (Border Panel, DockPanel Parent, Border Placeholder, Window Window)> dockFloatPanels = new();
    private readonly Dictionary<string, PanelPosition> rememberedPanelPositions = new();
    private Border? dragCandidate;
    private Point dockDragStart;
    private bool layoutLocked;
    private bool changingWorkspace;
    private bool workspaceRestored;
    private bool isMainWindowClosing;
    private readonly Dictionary<string, DesktopModule> desktopModules = new();
    private DesktopState? lastDesktopState;
    private bool desktopEnabled;
    private bool desktopFitting;
    private Border? desktopMoving;
    private Point desktopStart;
    private Point desktopOrigin;
    /// <summary>
    /// A running z-order counter for desktop modules.
    /// </summary>
    private int desktopZ;
}
