/*
 * Builds the studio main window: creates a SQLite library under the local application data folder,
 * creates or migrates its tables, loads saved settings, and starts the audio output. The audio
 * path runs from a 44.1 kHz stereo float mixer through broadcastTap to a WaveOutEvent device.
 * Timers, feature panels and key bindings are then set up in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Microsoft.Data.Sqlite;
using TagLib;
using StoreArtwork = System.Collections.Generic.List<(byte[] Data, string MimeType, string? Description)>;
using File = System.IO.File;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;
namespace DalleRio;
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        string dataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RadioStudio");
        Directory.CreateDirectory(dataFolder);
        dbFile=Path.Combine(dataFolder,"radiostudio.db");
        // The connection opens here and stays open for the window's lifetime. InitDb and
        // RefreshData depend on it.
        db=new SqliteConnection("Data Source="+dbFile);
        db.Open();
        InitDb();
        RefreshData();
        // Settings must be loaded before the output device is created, because DeviceNumber comes
        // from them. A missing file keeps the current settings, and an unreadable or null result
        // falls back to defaults.
        try { if(File.Exists(SettingsPath)) settings=JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(SettingsPath))??new StudioSettings(); }
        catch { settings=new StudioSettings(); }
        // With ReadFully set, the mixer returns silence when it has no inputs instead of ending,
        // so the output keeps playing between tracks.
        mixer=new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100,2)){ReadFully=true};
        output=new WaveOutEvent{DesiredLatency=150,DeviceNumber=settings.OutputDevice};
        broadcastTap=new BroadcastTapProvider(mixer);
        output.Init(new SampleToWaveProvider(broadcastTap));
        output.Play();
        timer.Tick+=Timer_Tick;
        var headerClockTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        headerClockTimer.Tick+=(_,_)=>HeaderClock.Text=DateTime.Now.ToString("HH:mm:ss");
        HeaderClock.Text=DateTime.Now.ToString("HH:mm:ss");
        headerClockTimer.Start();
        Closed+=(_,_)=>headerClockTimer.Stop();
        timer.Start();
        CompositionTarget.Rendering+=RenderProgress;
        // Debounce: each tick stops the timer first, so SearchAll runs once per wait period.
        searchTimer.Tick+=(_,_)=>{ searchTimer.Stop(); SearchAll(); };
        Closed+=(_,_)=>Shutdown();
        ApplyVolumes();
        InitializeStudioFeatures();
        InitializeEqualizer();
        InitializeWorkbenchLayout();
        InitializeGridDocking();
        InitializeJinglePad();
        InitializeBedPlayer();
        // ToString(3) gives major.minor.build, for example "1.2.3". A null version adds nothing to
        // the text.
        Title="DalleRio Studio "+typeof(MainWindow).Assembly.GetName().Version?.ToString(3)+" — DJ Studio";
        HeaderAppVersion.Text="DALLERIO STUDIO "+typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        InitializeDesktopWorkbench();
        InitializeArtwork();
        LoadKeyBindings();
        Status.Text="Ready — playback stopped; broadcast offline.";
    }
    private void InitDb()
    {
        using(var cmd=db.CreateCommand())
        {
            cmd.CommandText="""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS songs (
                id INTEGER PRIMARY KEY, path TEXT NOT NULL UNIQUE, title TEXT NOT NULL,
                artist TEXT NOT NULL DEFAULT '', album TEXT NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS queue (
                position INTEGER PRIMARY KEY AUTOINCREMENT, song_id INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS history (
                id INTEGER PRIMARY KEY AUTOINCREMENT, song_id INTEGER NOT NULL,
                title TEXT NOT NULL, artist TEXT NOT NULL, played_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_songs_title ON songs(title);
            CREATE INDEX IF NOT EXISTS idx_songs_artist ON songs(artist);
            CREATE INDEX IF NOT EXISTS idx_songs_album ON songs(album);
            CREATE INDEX IF NOT EXISTS idx_history_played ON history(played_utc);
            """;cmd.ExecuteNonQuery();
            using var columns=db.CreateCommand(); columns.CommandText="PRAGMA table_info(songs)";
            bool hidden=false; using(var r=columns.ExecuteReader()) while(r.Read()) if(r.GetString(1)=="library_hidden") hidden=true;
            if(!hidden) { using var add=db.CreateCommand(); add.CommandText="ALTER TABLE songs ADD COLUMN library_hidden INTEGER NOT NULL DEFAULT 0"; add.ExecuteNonQuery(); }
        }
    }
    /// <summary>
    /// Adds each name and value pair as a command parameter, in the order given.
    /// </summary>
    private static void Bind(SqliteCommand cmd,params (string,object)[] values){foreach(var (name,value) in values)cmd.Parameters.AddWithValue(name,value);}
}
