/*
 * Answers whether the running process has a package identity by asking Windows for the current
 * package's full name, and defines the studio's settings object with its starting values.
 * IsPackaged makes the native call again on each read.
 */
using System.Runtime.InteropServices;

namespace DalleRio;

// Detects whether the app is running as a packaged (Store/Sideload) build.
internal static class StoreDistribution
{
    /// <summary>
    /// Win32 export. With a null buffer and a zero length, it reports the required name length
    /// through the ref argument instead of copying the name.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetCurrentPackageFullName")]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder? packageFullName);

    public static bool IsPackaged
    {
        get
        {
            // Any exception from the native call, such as the export being unavailable, makes the
            // check return false instead of propagating.
            try
            {
                int length = 0;
                int result = GetCurrentPackageFullName(ref length, null);
                // The process counts as packaged only when the call did not return that specific
                // error code and it reported a nonzero name length.
                return result != 15700 && length > 0;
            }
            catch { return false; }
        }
    }
}

/// <summary>
/// A plain mutable settings object. Every property except MetadataPort has an initializer, so a new
/// instance carries these defaults and MetadataPort starts at 0.
/// </summary>
public sealed class StudioSettings
{
    public bool AllowLegacyMetadataHttp { get; set; } = false;
    public int MetadataPort { get; set; }
    public bool MetadataHttps { get; set; } = false;
    public string BroadcastService { get; set; } = "Icecast";
    public bool RememberIcecastPassword { get; set; } = false;
    public bool RememberShoutcastPassword { get; set; } = false;
    public string ProtectedIcecastPassword { get; set; } = "";
    public string ProtectedShoutcastPassword { get; set; } = "";
    public string ShoutcastHost { get; set; } = "";
    public int ShoutcastPort { get; set; } = 8000;
    public int ShoutcastSid { get; set; } = 1;
    public string ShoutcastVersion { get; set; } = "v1 legacy";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8000;
    public string Mount { get; set; } = "/radio.mp3";
    public string User { get; set; } = "source";
    public string SelectedTheme { get; set; } = "Quabenix Dark";
    public string Codec { get; set; } = "MP3";
    public int Bitrate { get; set; } = 192;
    public int SampleRate { get; set; } = 44100;
    public string Channels { get; set; } = "Stereo";
    public int MicrophoneDevice { get; set; } = -1;
    public int OutputDevice { get; set; } = -1;
    public bool MicMonitoring { get; set; } = false;
    public int MicGain { get; set; } = 75;
    public bool Ducking { get; set; } = true;
    public int DuckReductionPercent { get; set; } = 70;
    public int DuckAttackMs { get; set; } = 1500;
    public int DuckReleaseMs { get; set; } = 2500;
    public int DuckHoldMs { get; set; } = 1000;
    public int DuckThresholdDbfs { get; set; } = -45;
    public string DuckMode { get; set; } = "MIC ON";
    public bool VoiceProcessorEnabled { get; set; } = true;
    public string VoicePreset { get; set; } = "Broadcast Warm";
    public int VoiceCustomBass { get; set; } = 25;
    public int VoiceCustomPresence { get; set; } = 35;
    public int VoiceCustomCompression { get; set; } = 32;
    /// <summary>
    /// The default gate of -55 lies inside the -75..-25 clamp in VoiceProcessorProvider and equals
    /// that class's fallback gate value.
    /// </summary>
    public int VoiceCustomGateDb { get; set; } = -55;
    public bool SmartSilenceEnabled { get; set; } = true;
    /// <summary>
    /// The defaults of -50 and 5 lie inside the -90..-10 and 1..15 ranges that SmartSilenceProvider
    /// clamps its threshold and duration to.
    /// </summary>
    public int SilenceThresholdDbfs { get; set; } = -50;
    public int SilenceDurationSeconds { get; set; } = 5;
    public string StationName { get; set; } = "";
    public string Genre { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string Description { get; set; } = "";
    public string UpdateManifestUrl { get; set; } = "https://updates.example/radio/downloads/latest.json";
}
