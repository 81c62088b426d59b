/*
 * Manages extra encoder profiles that each stream the studio's audio to an Icecast or SHOUTcast
 * server, and the Broadcast Center window that lists them. Profiles come from a JSON file. The
 * Broadcast settings entry is rebuilt from the current settings on every load, and passwords are
 * written only in protected form. ConnectEncoder registers an EncoderSession in multiSessions
 * under multiSessionsLock and starts RunEncoderAsync on the thread pool. That method repeats
 * StreamEncoderAsync: connect, send a SOURCE request, check the reply, then feed queued PCM to a
 * lame process and copy its MP3 output to the socket. DisconnectEncoder and StopAllMultiEncoders
 * take sessions out of the dictionary before closing them, and every state change rebuilds the
 * dashboard rows.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalleRio;

public partial class MainWindow
{
    /// <summary>
    /// A file that deserializes to null gives an empty list, not the default entry. A missing file
    /// gives just the Broadcast settings entry, and so does any read or parse error. Passwords are
    /// then restored from their protected form.
    /// </summary>
    private void LoadEncoderProfiles()
    {
        try
        {
            // Until profiles are saved, GO LIVE streams to the server the Broadcast settings name.
            encoderProfiles = File.Exists(EncoderProfilesPath)
                ? JsonSerializer.Deserialize<List<EncoderProfile>>(File.ReadAllText(EncoderProfilesPath)) ?? new()
                : new() { BroadcastSettingsProfile() };
        }
        catch { encoderProfiles = new() { BroadcastSettingsProfile() }; }
        // The Broadcast settings' entry always follows that dialog; only its Connect All choice is kept.
        int saved = encoderProfiles.FindIndex(x => x.Id == BroadcastSettingsProfileId);
        // The entry is replaced in place, so it keeps its position in the list. A saved list
        // without that Id gets no entry inserted.
        if (saved >= 0)
        {
            var fresh = BroadcastSettingsProfile();
            fresh.IncludeInConnectAll = encoderProfiles[saved].IncludeInConnectAll;
            encoderProfiles[saved] = fresh;
        }
        foreach (var profile in encoderProfiles.Where(x => x.ProtectedPassword.Length > 0))
            profile.Password = UnprotectPassword(profile.ProtectedPassword);
        // This does nothing unless the Broadcast Center is open, because the dashboard controls
        // exist only then.
        RefreshEncoderDashboard();
    }

    private const string BroadcastSettingsProfileId = "broadcast-settings";

    /// <summary>
    /// Built fresh from the current settings on every call. SHOUTcast takes the ShoutcastHost,
    /// ShoutcastPort and shoutcastPassword values, and any other service takes the Icecast ones.
    /// Mount, User and Bitrate come from the shared settings either way.
    /// </summary>
    private EncoderProfile BroadcastSettingsProfile()
    {
        bool shoutcast = settings.BroadcastService == "SHOUTcast";
        // A fixed Id keeps this profile's session found across reloads.
        return new EncoderProfile
        {
            Id = BroadcastSettingsProfileId, Name = "Broadcast settings", Service = settings.BroadcastService,
            Host = shoutcast ? settings.ShoutcastHost : settings.Host, Port = shoutcast ? settings.ShoutcastPort : settings.Port,
            Mount = settings.Mount, User = settings.User, Password = shoutcast ? shoutcastPassword : icecastPassword,
            Bitrate = settings.Bitrate, IncludeInConnectAll = true
        };
    }

    /// <summary>
    /// Runs after an edit. Each non-empty password is refreshed into ProtectedPassword just before
    /// the whole list is serialized, so the stored form matches what is in memory.
    /// </summary>
    private void SaveEncoderProfiles()
    {
        foreach (var profile in encoderProfiles)
            // The Broadcast settings keep their own password, as their Remember box says.
            profile.ProtectedPassword = profile.Password.Length > 0 && profile.Id != BroadcastSettingsProfileId ? ProtectPassword(profile.Password) : "";
        ConfigurationBackup.SaveSettingsAtomically(EncoderProfilesPath, JsonSerializer.Serialize(encoderProfiles, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The session is built outside the lock. If a session with the same Id is already registered,
    /// TryAdd fails and the method returns, so a second CONNECT on a live row opens no second
    /// stream.
    /// </summary>
    private void ConnectEncoder(EncoderProfile profile)
    {
        var session = new EncoderSession(profile);
        lock (multiSessionsLock)
        {
            if (!multiSessions.TryAdd(profile.Id, session)) return;
        }
        // The state is set only after registration, so the dashboard refresh it triggers finds
        // this session.
        SetEncoderState(session, "CONNECTING");
        // The task is not awaited. RunEncoderAsync catches its own errors, so nothing escapes
        // unobserved.
        _ = Task.Run(() => RunEncoderAsync(session));
    }

    /// <summary>
    /// Can be called from background threads. The state field is written directly, but the header
    /// and dashboard refresh is posted to the UI thread.
    /// </summary>
    private void SetEncoderState(EncoderSession session, string state)
    {
        session.State = state;
        BroadcastLog($"ENCODER {session.Profile.Name}: {state}");
        Dispatcher.BeginInvoke(() => { UpdateBroadcastHeader(); RefreshEncoderDashboard(); });
    }

    private async Task RunEncoderAsync(EncoderSession session)
    {
        var token = session.Cancel.Token;
        while (!token.IsCancellationRequested)
        {
            try { await StreamEncoderAsync(session, token); }
            catch (Exception ex)
            {
                // After cancellation, errors from the closed socket or the killed lame are
                // expected and are not logged.
                if (!token.IsCancellationRequested) BroadcastLog($"ENCODER {session.Profile.Name}: ERROR {ex.GetType().Name}: {ex.Message}");
            }
            // Only DisconnectEncoder or StopAllMultiEncoders end the session; anything else is a
            // lost connection that is tried again after a pause they can cut short.
            if (token.IsCancellationRequested) return;
            SetEncoderState(session, "RECONNECTING");
            // A cancel during the 5-second pause is swallowed, and the loop condition then ends
            // the session.
            try { await Task.Delay(TimeSpan.FromSeconds(5), token); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Returns normally when lame's output ends. It throws when the connection fails, the server
    /// rejects the request, or a socket write fails, and each of these leads RunEncoderAsync to
    /// retry.
    /// </summary>
    private async Task StreamEncoderAsync(EncoderSession session, CancellationToken token)
    {
        var profile = session.Profile;
        bool shoutcast = profile.Service == "SHOUTcast";
        string host = profile.Host.Trim().Replace("http://", "", StringComparison.OrdinalIgnoreCase).Replace("https://", "", StringComparison.OrdinalIgnoreCase).TrimEnd('/');
        // The mount always has exactly one leading slash: "live" and "/live" both become "/live",
        // and an empty mount becomes "/".
        string mount = "/" + profile.Mount.Trim().TrimStart('/');
        BroadcastLog($"ENCODER {profile.Name}: CONNECT protocol={profile.Service}, host={host}, port={profile.Port}, bitrate={profile.Bitrate}, mount={mount}");
        using var client = new TcpClient();
        session.Client = client;
        await client.ConnectAsync(host, profile.Port, token);
        // Disables Nagle's algorithm, so small MP3 chunks are sent at once instead of being held
        // back to coalesce.
        client.NoDelay = true;
        var stream = client.GetStream();
        // ASCII encoding turns any non-ASCII character in the request into '?'. This affects the
        // Icecast ICE-* fields, which are sent unfiltered.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(SourceRequest(profile, shoutcast, mount)), token);
        string response = await ReadSourceHeaderAsync(stream, token);
        // Splitting on either CR or LF leaves the first line of the reply, which is the status.
        string status = response.Split('\r', '\n')[0];
        BroadcastLog($"ENCODER {profile.Name}: RESPONSE {status}");
        // StartBroadcast accepts the same replies: "ICY 200", "HTTP/1.0 200" or any " 200 " status.
        if (!response.StartsWith(shoutcast ? "ICY 200" : "HTTP/1.0 200", StringComparison.OrdinalIgnoreCase) && !response.Contains(" 200 ", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Rejected: " + status);
        // ONLINE is announced as soon as the server accepts, before lame has produced any audio.
        SetEncoderState(session, "ONLINE");
        // This token stops when the session is cancelled or when the pump below ends, so either
        // side can stop the other.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each connection attempt starts its own lame process, which is disposed when this method
        // returns.
        using var lame = Process.Start(LameStartInfo(profile.Bitrate))!;
        session.Encoder = lame;
        // PCM queued while the connection was down is dropped, so listeners hear no stale burst.
        while (session.Packets.TryTake(out _)) { }
        // Copies lame's MP3 output to the socket in chunks of up to 4096 bytes, in the background.
        var pump = Task.Run(async () =>
        {
            try
            {
                var buffer = new byte[4096];
                int n;
                // A read of zero bytes means lame closed its output, which ends the copy without
                // an error.
                while ((n = await lame.StandardOutput.BaseStream.ReadAsync(buffer, attempt.Token)) > 0)
                    await stream.WriteAsync(buffer.AsMemory(0, n), attempt.Token);
            }
            finally
            {
                // A lost socket or an ended lame also stops the PCM writes below, even one
                // blocked on a full pipe.
                attempt.Cancel();
                try { lame.Kill(); } catch { }
            }
        });
        // PCM is written on this thread. Take blocks until a packet arrives and throws
        // InvalidOperationException once the queue is completed and empty.
        try
        {
            while (true) lame.StandardInput.BaseStream.Write(session.Packets.Take(attempt.Token));
        }
        // A completed queue, a cancelled attempt or a killed lame ends the PCM writes.
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or IOException) { }
        finally { try { lame.Kill(); } catch { } }
        // Awaiting the pump rethrows its socket write errors here, so RunEncoderAsync logs them
        // and reconnects.
        await pump;
        // Logged only when the pump finished without throwing.
        BroadcastLog($"ENCODER {profile.Name}: STREAM ENDED");
    }

    // StartBroadcast's source requests: SHOUTcast signs in as "source" with ASCII-cleaned s-*
    // headers and an s-bitrate snapped to 8, 16 or 24; Icecast uses the profile's user and sends
    // the station fields as they are.
    private string SourceRequest(EncoderProfile profile, bool shoutcast, string mount)
    {
        // SHOUTcast credentials are ASCII before Base64, and only this branch sends the assembly
        // version in User-Agent. The bitrate snap is coarse: 8 stays 8, 12 becomes 16, and 128
        // becomes 24.
        if (shoutcast)
            return "SOURCE " + mount + " HTTP/1.0\r\nAuthorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("source:" + profile.Password)) +
                "\r\nUser-Agent: RadioStudio/" + Assembly.GetExecutingAssembly().GetName().Version + "\r\nContent-Type: audio/mpeg\r\nAccept: */*\r\ns-name: " + AsciiHeaderValue(settings.StationName, "Broadcast Station") +
                "\r\ns-description: " + AsciiHeaderValue(settings.Description, "Radio Station") + "\r\ns-genre: " + AsciiHeaderValue(settings.Genre, "Various") +
                "\r\ns-bitrate: " + (profile.Bitrate <= 8 ? 8 : profile.Bitrate <= 16 ? 16 : 24) + "\r\ns-url: " + AsciiHeaderValue(settings.WebsiteUrl, "") + "\r\ns-public: 0\r\ns-pub: 0\r\n\r\n";
        // Icecast credentials are the profile's User and Password joined by ':' and UTF-8 encoded
        // before Base64.
        return "SOURCE " + mount + " HTTP/1.0\r\nAuthorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(profile.User + ":" + profile.Password)) +
            "\r\nContent-Type: audio/mpeg\r\nICE-Name: " + settings.StationName + "\r\nICE-Description: " + settings.Description + "\r\nICE-Genre: " + settings.Genre +
            "\r\nICE-Public: 0\r\nUser-Agent: RadioStudio\r\n\r\n";
    }

    /// <summary>
    /// An unknown id removes nothing, but the header and dashboard are still refreshed.
    /// </summary>
    private void DisconnectEncoder(string id)
    {
        EncoderSession? session;
        // Removed under the lock, then closed outside it, so Close never runs while the lock is
        // held.
        lock (multiSessionsLock) multiSessions.Remove(id, out session);
        EndEncoderSessions(session is null ? new() : new() { session });
    }

    /// <summary>
    /// Takes a snapshot and clears the dictionary in one locked step, so a ConnectEncoder running
    /// at the same time either lands before the snapshot and is stopped, or lands after it and
    /// survives.
    /// </summary>
    private void StopAllMultiEncoders()
    {
        List<EncoderSession> sessions;
        lock (multiSessionsLock)
        {
            sessions = multiSessions.Values.ToList();
            multiSessions.Clear();
        }
        EndEncoderSessions(sessions);
    }

    // The sessions are already out of multiSessions, so FeedMultiEncoders no longer adds to
    // their queues.
    private void EndEncoderSessions(List<EncoderSession> sessions)
    {
        foreach (var session in sessions)
        {
            session.Close();
            BroadcastLog($"ENCODER {session.Profile.Name}: DISCONNECTED");
        }
        // Both calls touch WPF controls, so callers must be on the UI thread.
        UpdateBroadcastHeader();
        RefreshEncoderDashboard();
    }

    private void BroadcastCenter_Click(object sender, RoutedEventArgs e)
    {
        // Only one Broadcast Center exists at a time; a second click brings the open one to the
        // front.
        if (broadcastCenterWindow is not null) { broadcastCenterWindow.Activate(); return; }
        // Reloading from disk picks up any changes made in the Broadcast settings dialog since the
        // last load.
        LoadEncoderProfiles();
        var center = new BroadcastCenter { owner = this, buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) } };
        center.AddButton("+ ADD ENCODER", center.AddEncoder);
        center.AddButton("CONNECT ALL", center.ConnectAll);
        center.AddButton("DISCONNECT ALL", center.DisconnectAll);
        center.AddButton("STOP ALL", center.StopAll);
        // These two fields are assigned before the first refresh; until then
        // RefreshEncoderDashboard returns early.
        encoderSummary = SettingsVisuals.Label("", true);
        encoderListPanel = new StackPanel();
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(center.buttons, Dock.Top);
        DockPanel.SetDock(encoderSummary, Dock.Top);
        // In a DockPanel the last child fills the remaining space, so the buttons and summary
        // stack at the top and the scrolling list takes the rest.
        panel.Children.Add(center.buttons);
        panel.Children.Add(encoderSummary);
        panel.Children.Add(new ScrollViewer { Content = encoderListPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var win = NewWorkbenchTool("Broadcast Center", 760, 520);
        win.Owner = this;
        win.Content = panel;
        StudioWindowChrome.Wrap(win, "BROADCAST CENTER");
        broadcastCenterWindow = win;
        win.Closed += center.OnClosed;
        RefreshEncoderDashboard();
        win.Show();
    }

    private void StyleBroadcastButton(Button button)
    {
        // Resource references let the buttons follow a theme change while the window is open.
        button.Cursor = Cursors.Hand;
        button.SetResourceReference(Control.BackgroundProperty, "StudioButton");
        button.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
        button.SetResourceReference(Control.BorderBrushProperty, "StudioEdge");
    }

    /// <summary>
    /// Rebuilds every row from scratch on each call. With three profiles and one ONLINE session,
    /// the summary reads "3 encoders • 1 online".
    /// </summary>
    private void RefreshEncoderDashboard()
    {
        if (encoderListPanel is null || encoderSummary is null) return;
        encoderListPanel.Children.Clear();
        int online = 0;
        foreach (var profile in encoderProfiles)
        {
            var item = new EncoderRowView { row = new EncoderRow { profile = profile, owner = this }, actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center } };
            // In this file multiSessions is only read or changed under multiSessionsLock. A
            // profile without a session leaves item.session null.
            lock (multiSessionsLock) multiSessions.TryGetValue(profile.Id, out item.session);
            if (item.session?.State == "ONLINE") online++;
            encoderListPanel.Children.Add(item.Build());
        }
        encoderSummary.Text = $"{encoderProfiles.Count} encoders • {online} online";
    }

    private void EditEncoderProfile(EncoderProfile? profile)
    {
        // That entry is rebuilt from the Broadcast settings on every load, so it is edited there.
        if (profile?.Id == BroadcastSettingsProfileId)
        {
            // Opens the Broadcast settings dialog, then reloads so the entry reflects whatever was
            // saved there.
            BroadcastSettings_Click(this, new RoutedEventArgs());
            LoadEncoderProfiles();
            return;
        }
        // When editing, edited is the same object as profile, so saving changes the listed entry
        // directly. A new profile joins the list only on save.
        var edited = profile ?? new EncoderProfile();
        var win = NewSettingsWindow(profile is null ? "Add encoder" : "Edit encoder — " + profile.Name, 640);
        var panel = NewSettingsPanel(win);
        var name = AddField(panel, "Name", edited.Name);
        var service = AddChoice(panel, "Service", ["Icecast", "SHOUTcast"], edited.Service);
        var host = AddField(panel, "Host", edited.Host);
        var port = AddField(panel, "Port", edited.Port.ToString());
        var mount = AddField(panel, "Mount point", edited.Mount);
        var user = AddField(panel, "Username (Icecast)", edited.User);
        AddLabel(panel, "Password");
        var pass = new PasswordBox { Margin = new Thickness(0, 3, 0, 8), Padding = new Thickness(7), Password = edited.Password, Background = SettingsVisuals.Panel, Foreground = SettingsVisuals.Foreground, BorderBrush = SettingsVisuals.Cyan };
        panel.Children.Add(pass);
        var rate = AddChoice(panel, "MP3 bitrate kbps", ["64", "96", "128", "160", "192", "256", "320"], edited.Bitrate.ToString());
        // The port is checked before anything is written, so a bad value leaves the profile as it was.
        AddSave(panel, win, () =>
        {
            if (!int.TryParse(port.Text, out int p) || p < 1 || p > 65535) throw new("Invalid port.");
            edited.Name = name.Text.Trim();
            edited.Service = service.Text;
            edited.Host = host.Text.Trim();
            edited.Port = p;
            edited.Mount = mount.Text.Trim();
            edited.User = user.Text.Trim();
            edited.Password = pass.Password;
            // Every bitrate choice is numeric, so this parse gets one of the listed values.
            edited.Bitrate = int.Parse(rate.Text!);
            if (profile is null) encoderProfiles.Add(edited);
            SaveEncoderProfiles();
        });
        // Rows are rebuilt only when the dialog reports a save.
        if (win.ShowDialog() == true) RefreshEncoderDashboard();
    }

    /// <summary>
    /// One row of the broadcast center: the Connect All box, the profile and its state, and the
    /// row's buttons.
    /// </summary>
    private sealed partial class EncoderRowView
    {
        /// <summary>
        /// The checkbox docks left and the buttons dock right, leaving the middle to the text. A
        /// row with no session shows OFFLINE as its state.
        /// </summary>
        internal Border Build()
        {
            var include = new CheckBox { Content = "Connect All", IsChecked = row.profile.IncludeInConnectAll, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            include.SetResourceReference(Control.ForegroundProperty, "ThemeForeground");
            // Attached after IsChecked is set, so building the row saves nothing.
            include.Checked += row.OnIncluded;
            include.Unchecked += row.OnExcluded;
            AddAction("CONNECT", row.Connect);
            AddAction("DISCONNECT", row.Disconnect);
            AddAction("EDIT", row.Edit);
            var text = new StackPanel();
            text.Children.Add(SettingsVisuals.Label(row.profile.Name, true));
            text.Children.Add(SettingsVisuals.Label($"{row.profile.Service} • {row.profile.Host}:{row.profile.Port}/{row.profile.Mount.Trim().TrimStart('/')} • {row.profile.Bitrate} kbps • {session?.State ?? "OFFLINE"}"));
            var line = new DockPanel();
            DockPanel.SetDock(include, Dock.Left);
            DockPanel.SetDock(actions, Dock.Right);
            line.Children.Add(include);
            line.Children.Add(actions);
            line.Children.Add(text);
            return SettingsVisuals.Card(line);
        }

        /// <summary>
        /// ClickAction turns the Action into a Click handler, and each button lands in this row's
        /// actions panel in the order it was added.
        /// </summary>
        private void AddAction(string title, Action action)
        {
            var button = new Button { Content = title, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(6, 0, 0, 0) };
            row.owner.StyleBroadcastButton(button);
            button.Click += new ClickAction { action = action }.OnClick;
            actions.Children.Add(button);
        }
    }
}
