/*
 * Keeps the studio window's queue order, search, keyboard shortcuts, shutdown, mic ducking, saved
 * settings, broadcast status display and diagnostic audio capture working together on shared
 * window state. Queue moves are written to SQLite and then reloaded through RefreshData. Ducking
 * has two sides: the settings dialog edits the shared settings object and saves it after a short
 * delay, while a timer started in InitializeStudioFeatures moves duckGain toward the level that
 * ShouldDuck asks for. The broadcast header reads encoder session states under multiSessionsLock.
 * Both diagnostic WAV files are guarded by pcmDiagnosticLock.
 */
using NAudio.Wave;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalleRio;
public partial class MainWindow : Window
{
    /// <summary>
    /// Reorders the queue without changing any row's position number. Each position row keeps its
    /// number and only the song_id stored in it changes, so songs slide through fixed slots.
    /// insertionIndex is a gap index in the list as it was before the move.
    /// </summary>
    private void MoveQueueEntry(long position,int insertionIndex)
    {
        int from=queueEntries.FindIndex(x=>x.Position==position); if(from<0) return;
        var items=queueEntries.ToList();
        var moving=items[from];
        items.RemoveAt(from);
        // Removing the item first moves every later index down by one, so a gap after the source
        // is reduced by one. Example: from=1 and insertionIndex=4 in five items gives target 3.
        // The clamp keeps the target between 0 and the shortened count.
        int target=Math.Clamp(insertionIndex-(insertionIndex>from?1:0),0,items.Count);
        // Dropping an item back onto its own slot returns before any database write.
        if(target==from) return;
        items.Insert(target,moving);
        // All slot updates run in one transaction, so the queue is never saved half reordered.
        using var tx=db.BeginTransaction();
        for(int i=0;i<items.Count;i++)
        {
            using var c=db.CreateCommand(); c.Transaction=tx;
            c.CommandText="UPDATE queue SET song_id=$song WHERE position=$position";
            c.Parameters.AddWithValue("$song",items[i].Song.Id);
            // Positions are read from queueEntries in its old order, so slot i takes the song that
            // is now at index i.
            c.Parameters.AddWithValue("$position",queueEntries[i].Position); c.ExecuteNonQuery();
        }
        tx.Commit();
        // RefreshData reloads the queue before the moved song is selected at its new index.
        RefreshData();
        QueueList.SelectedIndex=target;
        QueueList.ScrollIntoView(QueueList.SelectedItem);
        Status.Text="Queue order updated.";
    }
    private void FilterLibrary()
    {
        if(LibraryList==null||LibrarySearch==null)return;
        string q=LibrarySearch.Text.Trim();
        // An empty or all-blank query lists the whole library. Otherwise a song matches when its
        // title, artist or album contains the text, ignoring case.
        LibraryList.ItemsSource=library.Where(x=>string.IsNullOrEmpty(q)||x.Title.Contains(q,StringComparison.OrdinalIgnoreCase)||x.Artist.Contains(q,StringComparison.OrdinalIgnoreCase)||x.Album.Contains(q,StringComparison.OrdinalIgnoreCase)).ToList();
    }
    private void LibrarySearch_Changed(object s,TextChangedEventArgs e) => FilterLibrary();
    /// <summary>
    /// Restarting the timer on every keystroke pushes its tick back until typing pauses.
    /// </summary>
    private void GlobalSearch_Changed(object s,TextChangedEventArgs e) { searchTimer.Stop();searchTimer.Start(); }
    private void SearchAll()
    {
        if(GlobalSearch==null||GlobalResults==null)return;
        string q=GlobalSearch.Text.Trim();
        // A blank query clears the results instead of matching everything.
        if(q.Length==0){GlobalResults.ItemsSource=null;return;}
        // Library, queue and history are each capped at 100 matches, and deck songs are not
        // capped. History entries that SongFromHistory cannot turn into a song are dropped.
        // Results are grouped by source in this order: library, queue, history, deck.
        var hits=library.Where(x=>Match(x,q)).Take(100).Select(x=>new SearchHit("Library",x))
            .Concat(queue.Where(x=>Match(x,q)).Take(100).Select(x=>new SearchHit("Queue",x)))
            .Concat(history.Where(x=>Match(x,q)).Take(100).Select(x=>SongFromHistory(x)).Where(x=>x!=null).Select(x=>new SearchHit("History",x!)))
            .Concat(decks.Where(x=>Match(x.Song,q)).Select(x=>new SearchHit("Deck",x.Song)))
            .ToList();
        GlobalResults.ItemsSource=hits;
    }
    private void GlobalResults_DoubleClick(object s,MouseButtonEventArgs e){ if(GlobalResults.SelectedItem is SearchHit hit) AddQueue(hit.Song); }
    private void Search_Click(object s,RoutedEventArgs e) => FocusSearch();
    private void RefreshLibrary_Click(object s,RoutedEventArgs e) => RefreshData();
    private void Window_KeyDown(object sender,KeyEventArgs e)
    {
        if(IsActive)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key=e.Key==Key.System?e.SystemKey:e.Key;
            // Bound keys only work while the window is active. A key handled here never reaches
            // the Ctrl+F check.
            if(HandleBoundKey(key,e.IsRepeat)){e.Handled=true;return;}
        }
        if(e.Key==Key.F&&Keyboard.Modifiers.HasFlag(ModifierKeys.Control)){FocusSearch();e.Handled=true;}
    }
    private void Window_KeyUp(object sender,KeyEventArgs e)
    {
        Key key=e.Key==Key.System?e.SystemKey:e.Key;
        // Push-to-talk is released when the released gesture equals pttKey. It is also released
        // when push-to-talk is on and the last '+' part of pttKey is no longer held. If that part
        // does not parse, Key.None is tested, which reports not held, so push-to-talk is released.
        if(Gesture(key,Keyboard.Modifiers)==pttKey||(pushToTalk&&!Keyboard.IsKeyDown(Enum.TryParse<Key>(pttKey.Split('+').Last(),out var last)?last:Key.None))){SetPushToTalk(false);e.Handled=true;}
    }
    private void FocusSearch(){ListsTabs.SelectedIndex=1;GlobalSearch.Focus();GlobalSearch.SelectAll();}
    private void Shutdown()
    {
        // The shuttingDown flag makes later calls do nothing, so nothing is disposed twice.
        if(shuttingDown)return;shuttingDown=true;
        StopAllMultiEncoders();StopBroadcast();StopAllJingles();StopMicrophone();
        // Timers and the render hook are stopped and output is halted before the decks are
        // cleared. Output and the database are disposed last.
        timer.Stop();searchTimer.Stop();CompositionTarget.Rendering-=RenderProgress;output.Stop();
        for(int i=0;i<decks.Length;i++)ClearDeck(i);output.Dispose();db.Dispose();
    }
    private void Window_Loaded(object sender,RoutedEventArgs e)
    {
        QuabenixWindow_Loaded(sender,e);
        InitializeMicDuckingWorkbench();
    }
    private void InitializeMicDuckingWorkbench()
    {
        // The flag stays false while the checkbox is set from settings, so MicDucking_Changed does
        // not write back or start a save.
        micDuckUiReady=false;
        DuckEnabled.IsChecked=settings.Ducking;
        // The save handler is attached only once, so a second call cannot make each tick save
        // twice.
        if(!micDuckTimerSubscribed)
        {
            micDuckSaveTimer.Tick+=(_,_)=>{micDuckSaveTimer.Stop();SaveSettings();};
            micDuckTimerSubscribed=true;
        }
        micDuckUiReady=true;
        RefreshMicDuckLabels();
    }
    private void RefreshMicDuckLabels()
    {
        if(DuckSummary!=null) DuckSummary.Text=$"{settings.DuckReductionPercent}% reduction • {settings.DuckMode}";
    }
    private void MicDucking_Changed(object sender,RoutedEventArgs e)
    { if(!micDuckUiReady)return;settings.Ducking=DuckEnabled.IsChecked==true;ScheduleDuckSave(); }
    /// <summary>
    /// Restarting the timer groups quick changes into one SaveSettings call when it ticks.
    /// </summary>
    private void ScheduleDuckSave(){RefreshMicDuckLabels();micDuckSaveTimer.Stop();micDuckSaveTimer.Start();}
    private void MicDuckingSettings_Click(object sender,RoutedEventArgs e)
    {
        // Only one ducking settings window exists; a second click brings the open one to the
        // front.
        if(duckSettingsWindow!=null){duckSettingsWindow.Activate();return;}
        Window window=new(){Title="Radio Quabenix • MIC Ducking Settings",Owner=this,Width=550,Height=630,MinWidth=450,MinHeight=480,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=new SolidColorBrush(Color.FromRgb(11,26,45)),Foreground=SettingsVisuals.Foreground};
        SettingsVisuals.Apply(window,window.Title);
        duckSettingsWindow=window;
        ScrollViewer scroller=new(){VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        StackPanel stack=new(){Margin=new(20,16,20,20)};
        DuckSettingsDialog dialog=new(){owner=this,stack=stack,window=window};
        window.Closed+=dialog.OnClosed;
        ((ScrollViewer)((DockPanel)window.Content).Children[((DockPanel)window.Content).Children.Count-1]).Content=scroller;
        scroller.Content=stack;
        stack.Children.Add(new TextBlock{Text="MIC DUCKING",FontSize=20,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(57,215,255)),Margin=new(0,0,0,6)});
        stack.Children.Add(new TextBlock{Text="These settings affect the music level while the microphone is active.",Foreground=new SolidColorBrush(Color.FromRgb(169,196,215)),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,16)});
        CheckBox enabled=new(){Content="Enable MIC Ducking",IsChecked=settings.Ducking,Foreground=SettingsVisuals.Foreground,Margin=new(0,0,0,14)};
        stack.Children.Add(enabled);
        // Stays true while the sliders and the mode combo are built and their events are attached,
        // then is cleared.
        duckDialogLoading=true;
        dialog.AddSlider("Music reduction",0,100,settings.DuckReductionPercent,5,"%",v=>settings.DuckReductionPercent=v);
        dialog.AddSlider("Attack / fade down",0,4000,settings.DuckAttackMs,50,"ms",v=>settings.DuckAttackMs=v);
        dialog.AddSlider("Release / fade back",100,10000,settings.DuckReleaseMs,50,"ms",v=>settings.DuckReleaseMs=v);
        dialog.AddSlider("Voice hold",0,5000,settings.DuckHoldMs,50,"ms",v=>settings.DuckHoldMs=v);
        dialog.AddSlider("Voice threshold",-70,-10,settings.DuckThresholdDbfs,1,"dBFS",v=>settings.DuckThresholdDbfs=v);
        stack.Children.Add(new TextBlock{Text="Activation mode",Margin=new(0,16,0,5),Foreground=SettingsVisuals.Foreground});
        ComboBox mode=SettingsVisuals.Choice(new[]{"MIC ON","PTT","Voice Detection"},settings.DuckMode);
        stack.Children.Add(mode);
        dialog.mode=mode;
        enabled.Checked+=dialog.OnEnabled;
        enabled.Unchecked+=dialog.OnDisabled;
        mode.SelectionChanged+=dialog.OnModeChanged;
        duckDialogLoading=false;
        Button close=SettingsVisuals.Button("CLOSE",false);close.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;close.MinWidth=110;close.Click+=(_,_)=>window.Close();
        stack.Children.Add(close);
        window.Show();
    }
    /// <summary>
    /// Encrypts with Windows DPAPI in CurrentUser scope, so only the same Windows user can decrypt
    /// it. Base64 lets the result be stored as a JSON string.
    /// </summary>
    static string ProtectPassword(string password)=>Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(password),null,System.Security.Cryptography.DataProtectionScope.CurrentUser));
    static string UnprotectPassword(string encrypted)
    {
        // Any failure, such as bad Base64 or data protected for another user, returns an empty
        // password instead of throwing.
        try{return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(encrypted),null,System.Security.Cryptography.DataProtectionScope.CurrentUser));}
        catch{return "";}
    }
    string SettingsPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RadioStudio","studio-settings.json");

    string transmissionLogPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RadioStudio","broadcast-diagnostics.log");
    /// <summary>
    /// Creates the folder if needed and appends one timestamped line. Errors are swallowed so that
    /// logging never disturbs the broadcast.
    /// </summary>
    void BroadcastLog(string message)
    { try{Directory.CreateDirectory(Path.GetDirectoryName(transmissionLogPath)!);File.AppendAllText(transmissionLogPath,$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");}catch{} }

    // --- MIC DUCKING ------------------------------------------------------------
    bool ShouldDuck()
    {
        // Ducking needs both the setting and a live microphone. PTT mode follows the push-to-talk
        // state; any mode other than the two named ones ducks whenever the mic is on.
        if(!settings.Ducking||!microphoneOn)return false;
        if(settings.DuckMode=="PTT")return pushToTalk;
        if(settings.DuckMode=="Voice Detection")
        {
            // Converts the dBFS threshold, clamped to -60..-10, into a linear peak. Example: -40
            // dBFS gives 10^(-2) = 0.01.
            double linear=Math.Pow(10,Math.Clamp(settings.DuckThresholdDbfs,-60,-10)/20.0);
            if(microphonePeak>=linear)lastVoiceUtc=DateTime.UtcNow;
            // Ducking lasts for the hold time, clamped to 0..2000 ms, after the last peak at or
            // above the threshold.
            return(DateTime.UtcNow-lastVoiceUtc).TotalMilliseconds<=Math.Clamp(settings.DuckHoldMs,0,2000);
        }
        return true; // MIC ON
    }
    void UpdateDuckGain()
    {
        var now=DateTime.UtcNow;
        // The timer may fire late, so the step is capped at 100 ms.
        double elapsedMs=Math.Clamp((now-lastDuckUpdateUtc).TotalMilliseconds,0,100);
        lastDuckUpdateUtc=now;
        double target=ShouldDuck()?(1-Math.Clamp(settings.DuckReductionPercent,0,100)/100.0):1.0;
        // Attack time is used when moving toward a lower gain; release time is used otherwise,
        // including when already at the target.
        double timeMs=target<duckGain?Math.Clamp(settings.DuckAttackMs,0,4000):Math.Clamp(settings.DuckReleaseMs,100,10000);
        // Scaling by ln(100) means the gain covers 99% of the gap within timeMs. Example: a 100 ms
        // step with 1000 ms gives 1 - e^-0.46, which is about 0.37 of the remaining gap. An attack
        // of 0 jumps straight to the target.
        double factor=timeMs<=0?1:1-Math.Exp(-elapsedMs*Math.Log(100)/timeMs);
        duckGain+=(target-duckGain)*factor;
        // Snaps to the target so the exponential approach ends exactly there.
        if(Math.Abs(duckGain-target)<0.0001)duckGain=target;
        ApplyVolumes();
    }
    double MicDuckingFactor=>duckGain;
    void InitializeStudioFeatures()
    {
        // With no file the current settings are kept, and a null result becomes defaults. A read
        // or parse error keeps the current settings and shows the message.
        try{if(File.Exists(SettingsPath))settings=JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(SettingsPath))??new();}catch(Exception ex){Status.Text="Settings reset: "+ex.Message;}
        // Saved passwords are restored only when their remember flag is set; otherwise they start
        // empty.
        icecastPassword=settings.RememberIcecastPassword?UnprotectPassword(settings.ProtectedIcecastPassword):"";
        shoutcastPassword=settings.RememberShoutcastPassword?UnprotectPassword(settings.ProtectedShoutcastPassword):"";
        if(MasterVolume!=null)onlineOutputGain=(float)(MasterVolume.Value/100);
        if(MonitorVolume!=null)localOutputGain=(float)(MonitorVolume.Value/100);
        broadcastTap.Samples=CaptureBroadcastAudio;
        ApplyStudioTheme(settings.SelectedTheme);
        // The broadcast tap runs the shared general EQ over its buffers.
        broadcastTap.ProcessShared=(b,o,c)=>{generalEq.Process(b,o,c,1);};
        broadcastTap.MonitorGain=localOutputGain;
        CheckForUpdatesAsync(false);
        // Losing focus releases push-to-talk, since the key-up event would go to another window.
        Deactivated+=(_,_)=>{if(pushToTalk)SetPushToTalk(false);};
        UpdateBroadcastHeader();
        onAirClock.Tick+=(_,_)=>UpdateOnAirClock();onAirClock.Start();
        if(MicGainSlider!=null)MicGainSlider.Value=settings.MicGain;
        // The meter height runs from 2 to 98 pixels. The stored peak decays by 0.72 on each tick,
        // so the bar falls back when the mic is silent.
        micMeterTimer.Tick+=(_,_)=>{if(MicLevelBar!=null)MicLevelBar.Height=2+Math.Min(96,microphonePeak*100);microphonePeak*=0.72f;};micMeterTimer.Start();
        duckTimer.Tick+=(_,_)=>UpdateDuckGain();duckTimer.Start();
        broadcastDiagnosticsTimer.Tick+=(_,_)=>
        {
            if(!broadcasting)return;
            // Interlocked.Read gives untorn 64-bit reads of counters that may change while they
            // are read.
            long pcm=Interlocked.Read(ref broadcastPcmBytes);
            long voice=Interlocked.Read(ref broadcastNonSilentSamples);
            long dropped=Interlocked.Read(ref broadcastDroppedPackets);
            long encoded=Interlocked.Read(ref broadcastEncodedBytes);
            // Metadata is pushed on every tick only after the stream is confirmed; before that the
            // status shows the queued packet count.
            if(streamConfirmed)
            {
                Status.Text=$"{settings.BroadcastService} MP3: PCM {pcm/1024} KB • audible {voice:N0} • MP3 {encoded/1024} KB • dropped {dropped}";
                UpdateBroadcastMetadataAsync();
            }
            else Status.Text=$"CONNECTING • PCM queued {(audioPackets?.Count??0)} • dropped {dropped}";
        };
        broadcastDiagnosticsTimer.Start();
    }
    void SaveSettings()
    {
        // Indented JSON is handed to ConfigurationBackup, which writes it to the settings path.
        ConfigurationBackup.SaveSettingsAtomically(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
    void UpdateOnAirClock()
    {
        if(OnAir==null)return;
        // Elapsed time shows only while a start time exists and HasOnlineMultiEncoders is true;
        // otherwise the clock reads zero.
        OnAir.Text=onAirStartedUtc is {} start&&HasOnlineMultiEncoders?(DateTime.UtcNow-start).ToString(@"hh\:mm\:ss"):"00:00:00";
    }

    void UpdateBroadcastHeader()
    {
        int online, connecting;
        // Session states are counted under the lock so that both totals come from the same
        // snapshot.
        lock (multiSessionsLock)
        {
            // Sessions that are connecting or reconnecting go into a separate count and do not
            // make the station ON AIR.
            online = multiSessions.Values.Count(x => x.State == "ONLINE");
            connecting = multiSessions.Values.Count(x => x.State == "CONNECTING" || x.State == "RECONNECTING");
        }
        bool broadcastingNow = online > 0;
        bool connectingNow = connecting > 0;
        int profileCount=encoderProfiles?.Count??0;
        // On the change from not online to online, the start time is set if missing and the badge
        // starts pulsing between 0.55 and 1 opacity, 800 ms each way.
        if(broadcastingNow&&!wasStreamConfirmed)
        {
            onAirStartedUtc??=DateTime.UtcNow;
            var animation=new System.Windows.Media.Animation.DoubleAnimation(0.55,1,TimeSpan.FromMilliseconds(800)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever};
            BroadcastStateBadge.BeginAnimation(UIElement.OpacityProperty,animation);
        }
        // Only a fully idle state clears the start time and stops the pulse. While sessions are
        // only connecting, both are kept.
        if(!broadcastingNow&&!connectingNow)
        {
            onAirStartedUtc=null;
            BroadcastStateBadge.BeginAnimation(UIElement.OpacityProperty,null);
            BroadcastStateBadge.Opacity=1;
        }
        if(ConnectButton!=null)
        {
            ConnectButton.Content=broadcastingNow?"■ STOP LIVE":connectingNow?"◌ CONNECTING...":"● GO LIVE";
            ConnectButton.IsEnabled=true;
            ConnectButton.Background=new SolidColorBrush(broadcastingNow?Color.FromRgb(117,37,65):Color.FromRgb(29,82,117));
            ConnectButton.BorderBrush=new SolidColorBrush(broadcastingNow?Color.FromRgb(235,89,119):Color.FromRgb(50,174,224));
        }
        // Remembers this update's state so the next call can see the switch to online.
        wasStreamConfirmed=broadcastingNow;
        if(broadcastingNow)onAirStartedUtc??=DateTime.UtcNow;
        UpdateOnAirClock();
        if(BroadcastHeader==null) return;
        // Shows the count of online sessions against the number of configured encoder profiles.
        BroadcastHeader.Text=!broadcastingNow&&!connectingNow?"OFFLINE • LOCAL PLAYBACK • 44.1 kHz STEREO":$"{(broadcastingNow?"● ON AIR":"◌ CONNECTING")} • {online}/{profileCount} ENCODERS ONLINE";
        BroadcastHeader.Foreground=broadcastingNow?Brushes.OrangeRed:Brushes.LightSteelBlue;
        if(BroadcastStateBadge!=null)
        {
            BroadcastStateBadge.Text=!broadcastingNow?(connectingNow?"◌ CONNECTING":"● OFF AIR"):$"● ON AIR  {online} ONLINE";
            BroadcastStateBadge.Foreground=broadcastingNow?Brushes.IndianRed:(connectingNow?Brushes.Gold:Brushes.LightSlateGray);
        }
    }
    void SavePcmDiagnostic(byte[] bytes)
    {
        lock(pcmDiagnosticLock)
        {
            try
            {
                // Capture stops at 15 seconds of 44.1 kHz 16-bit stereo, which is 44100*2*2*15 =
                // 2,646,000 bytes. A null file means no capture is running.
                if(pcmDiagnosticFile==null||pcmDiagnosticBytes>=44100L*2*2*15)return;
                // The last chunk is cut short so that the total never passes the cap declared in
                // the header.
                int count=(int)Math.Min(bytes.Length,44100L*2*2*15-pcmDiagnosticBytes);
                pcmDiagnosticFile.Write(bytes,0,count);pcmDiagnosticBytes+=count;
                pcmDiagnosticFile.Flush();
            }
            catch{}
        }
    }
    void StartPcmDiagnostic()
    {
        lock(pcmDiagnosticLock)
        {
            try
            {
                pcmDiagnosticFile?.Dispose();
                string?path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RadioStudio","last-broadcast-input.wav");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                pcmDiagnosticFile=File.Create(path);pcmDiagnosticBytes=0;
                using(var w=new BinaryWriter(pcmDiagnosticFile,Encoding.UTF8,true))
                {
                    // Writes a PCM WAV header: RIFF size = data size + 36, 2 channels, 44100 Hz,
                    // 176400 bytes per second, block align 4, 16 bits. Its data size is set to the
                    // full 15-second cap.
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(44100*2*2*15+36);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);
                    w.Write((ushort)1);w.Write((ushort)2);w.Write(44100);w.Write(44100*4);w.Write((ushort)4);w.Write((ushort)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));w.Write(44100*2*2*15);
                }
            }
            catch{pcmDiagnosticFile=null;}
        }
    }
    void StartRawMixerDiagnostic()
    {
        lock(pcmDiagnosticLock)
        {
            try
            {
                rawMixerDiagnosticFile?.Dispose();
                string?path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RadioStudio","last-mixer-before-online.wav");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                rawMixerDiagnosticFile=File.Create(path);
                rawMixerDiagnosticBytes=0;rawMixerInvalidSamples=0;rawMixerClippedSamples=0;rawMixerPeakMilli=0;
                using(var w=new BinaryWriter(rawMixerDiagnosticFile,Encoding.UTF8,true))
                {
                    // Same format as the PCM capture, but the header declares a data length of 0
                    // and a RIFF size of 36. The byte, invalid, clipped and peak counters restart
                    // at zero.
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(36);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));w.Write(16);
                    w.Write((ushort)1);w.Write((ushort)2);w.Write(44100);w.Write(44100*4);w.Write((ushort)4);w.Write((ushort)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));w.Write(0);
                }
            }
            catch{rawMixerDiagnosticFile=null;}
        }
    }
}
