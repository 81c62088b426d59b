/*
 * Holds the settings, shared resources and timer handlers that this part of the main window uses.
 * BedSettings carries a music bed's file, library, volume, fade, delay, window placement and
 * modes, each with a default value. The static fields are built once per process and shared by
 * every instance: an artwork HttpClient, cache and key-binding paths, jingle brushes and button
 * styles, the set of audio file extensions and the theme list. Three timer handlers update the
 * header clock, run a search, and call Shutdown. The remaining getters read voice and microphone
 * values from settings when called, and some scale them first.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalleRio;

public partial class MainWindow : Window {
    /// <summary>
    /// With public setters and initializers, JsonSerializer can fill this class, and any property
    /// missing from the input keeps the default shown here. Left and Top start as NaN rather than a
    /// real coordinate.
    /// </summary>
    private sealed class BedSettings {
        public string File { get; set; } = "";
        public List<string> Library { get; set; } = new();
        public double Volume { get; set; } = 0.30;
        public double FadeSeconds { get; set; } = 1.5;
        public double DelaySeconds { get; set; } = 0.5;
        public string AutoMode { get; set; } = "Off";
        public bool StopManualOnMusic { get; set; } = false;
        public string TalkStart { get; set; } = "AfterTrack";
        public double Left { get; set; } = double.NaN;
        public double Top { get; set; } = double.NaN;
        public double Width { get; set; } = 490;
        public double Height { get; set; } = 390;
    }

    private sealed partial class LoopingBed : ISampleProvider {
        /// <summary>
        /// Both fields are readonly, so they are set only during construction.
        /// </summary>
        private readonly AudioFileReader reader;
        private readonly ISampleProvider source;
    }

    /// <summary>
    /// One HttpClient, made by CreateArtworkClient when the type is first used, is reused for every
    /// request from every window.
    /// </summary>
    private static readonly HttpClient artClient = CreateArtworkClient();
    private void ClockTimer_Tick(object sender, EventArgs e) {
        // HH gives a 24-hour clock, so 2:05:09 in the afternoon shows as 14:05:09.
        HeaderClock.Text = DateTime.Now.ToString("HH:mm:ss");
    }

    private void SearchTimer_Tick(object sender, EventArgs e) {
        // Stopping the timer first makes each start of it produce a single SearchAll call instead
        // of a repeating search.
        searchTimer.Stop();
        SearchAll();
    }
    /// <summary>
    /// This resolves to RadioStudio\artwork under the user's local application data folder. Nothing
    /// here creates the folder.
    /// </summary>
    private static readonly string ArtworkCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "artwork");
    private static readonly Brush JingleText = new SolidColorBrush(Color.FromRgb(231, 241, 255));
    private static readonly Brush JinglePanel = new SolidColorBrush(Color.FromRgb(17, 34, 55));
    /// <summary>
    /// Each style is built once from three hex colour strings passed to JingleButtonStyle and is
    /// shared by all windows.
    /// </summary>
    private static readonly Style JinglePlayStyle = JingleButtonStyle("#164B4C", "#9AF5DE", "#1D6868");
    private static readonly Style JingleStopStyle = JingleButtonStyle("#56313D", "#FFD1D6", "#754354");
    private static readonly Style JingleEditStyle = JingleButtonStyle("#29445E", "#D7EDFF", "#3C6080");
    private static readonly string BindingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "key-bindings.json");
    /// <summary>
    /// Entries include the leading dot, which matches what Path.GetExtension returns. The comparer
    /// ignores case, so ".MP3" also matches.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase) {
        ".mp3", ".wav", ".wave", ".wma", ".aiff", ".aif", ".aifc", ".m4a", ".m4b", ".aac", ".mp4", ".flac", ".ogg", ".oga", ".opus"
    };
    private void ShutdownTimer_Tick(object sender, EventArgs e) {
        Shutdown();
    }

    /// <summary>
    /// Each theme is a display name followed by eight hex colour strings, in the order the
    /// StudioTheme constructor expects.
    /// </summary>
    private static readonly StudioTheme[] StudioThemes = new[] {
        new StudioTheme("Quabenix Dark", "#061124", "#0B1B30", "#1B3553", "#24CFFF", "#14283E", "#326F9D", "#214769", "#EDF6FF"),
        new StudioTheme("Midnight Blue", "#0B1731", "#182D51", "#27436A", "#458AFF", "#142849", "#4165AA", "#274F88", "#F0F5FF"),
        new StudioTheme("Emerald Studio", "#101F1A", "#20392F", "#305645", "#32D58C", "#1C3429", "#3E8568", "#28624C", "#EDFFF5"),
        new StudioTheme("Neon Purple", "#20152D", "#352249", "#4B3564", "#BC76FF", "#2D1E42", "#7954A0", "#503576", "#F9F0FF"),
        new StudioTheme("On Air Red", "#221719", "#40282C", "#57353B", "#FF515D", "#382226", "#A54B58", "#74313B", "#FFF2F3"),
        new StudioTheme("Amber Console", "#241D14", "#453523", "#5A452B", "#FFB342", "#382B1C", "#9A6C30", "#70502B", "#FFF5E3"),
        new StudioTheme("Cyberpunk", "#111626", "#252B42", "#3B4160", "#00E4EA", "#1B233B", "#B54A98", "#32496A", "#F1FFFF"),
        new StudioTheme("Graphite Pro", "#17191C", "#30343A", "#444A52", "#B8C3D0", "#262B31", "#69717C", "#3B414A", "#F3F6FA"),
        new StudioTheme("Arctic Light", "#E9EEF4", "#FFFFFF", "#D9E4EF", "#287FD0", "#E0E9F2", "#92ADC5", "#C9DDEC", "#1C2C3B"),
        new StudioTheme("Classic Broadcast", "#20251D", "#384135", "#4D5845", "#B5D56B", "#303A2D", "#718B4B", "#566C39", "#F5FFE9")
    };

    private float[] GetMicLastFrame() {
        // The null-conditional operator returns null when there is no micCapture, so callers must
        // handle a null frame.
        return micCapture?.LastFrame;
    }

    private bool IsMicMonitoring() {
        return settings.MicMonitoring;
    }

    private bool IsVoiceProcessorEnabled() {
        return settings.VoiceProcessorEnabled;
    }

    private string GetVoicePreset() {
        return settings.VoicePreset;
    }

    /// <summary>
    /// Dividing by a float literal forces float division. A stored bass or presence value of 50
    /// becomes 0.5, a compression value of 25 becomes 2.5, and the gate value is returned in dB
    /// without scaling.
    /// </summary>
    private float GetVoiceCustomBass() { return settings.VoiceCustomBass / 100f; }
    private float GetVoiceCustomPresence() { return settings.VoiceCustomPresence / 100f; }
    private float GetVoiceCustomCompression() { return settings.VoiceCustomCompression / 10f; }
    private float GetVoiceCustomGateDb() { return settings.VoiceCustomGateDb; }
}
