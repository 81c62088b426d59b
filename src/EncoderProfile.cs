using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace DalleRio;

/// <summary>
/// One server the studio can stream to, kept in encoders.json. Only the protected password is
/// written; the plain one lives in memory.
/// </summary>
public sealed class EncoderProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool IncludeInConnectAll { get; set; } = true;
    public string Name { get; set; } = "Encoder";
    public string Service { get; set; } = "Icecast";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8000;
    public string Mount { get; set; } = "/radio.mp3";
    public string User { get; set; } = "source";
    public string ProtectedPassword { get; set; } = "";
    [JsonIgnore] public string Password { get; set; } = "";
    public int Bitrate { get; set; } = 192;
}

/// <summary>
/// A running connection of one profile. It owns its queue, cancellation, socket and lame process,
/// so Close can end every part of it from any thread.
/// </summary>
internal sealed class EncoderSession
{
    public EncoderSession(EncoderProfile profile) => Profile = profile;
    public readonly EncoderProfile Profile;
    // FeedMultiEncoders fills this bounded queue with 16-bit stereo PCM; the session writes it to lame.
    public readonly BlockingCollection<byte[]> Packets = new(256);
    public volatile string State = "CONNECTING";
    public readonly CancellationTokenSource Cancel = new();
    public volatile TcpClient? Client;
    public volatile Process? Encoder;

    public void Close()
    {
        // The queue is completed and the token cancelled first, so the session's task stops
        // instead of reconnecting when the process and the socket go away.
        Packets.CompleteAdding();
        Cancel.Cancel();
        try { Encoder?.Kill(); } catch { }
        Client?.Dispose();
    }
}
