using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DalleRio;

public partial class MainWindow
{
    // The equalizer that every EqualizerBandSlider writes to.
    private sealed class EqualizerScope
    {
        public Equalizer eq = null!;
    }

    private sealed partial class EqualizerBandSlider
    {
        public EqualizerScope scope = null!;
        public int index;
        public Slider slider = null!;
        public TextBlock value = null!;
    }

    private bool LoadNext(int deck)
    {
        if (queueEntries.Count == 0) return false;
        QueueEntry entry = queueEntries[0];
        AudioFileReader? reader = null;
        // The head leaves the queue even when it cannot be opened, so the next try takes the next song.
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM queue WHERE position=$position";
            Bind(cmd, ("$position", entry.Position));
            cmd.ExecuteNonQuery();
        }
        RefreshData();
        try
        {
            reader = new AudioFileReader(entry.Song.Path);
            // Smart silence reads the settings on every buffer, so Audio Settings apply at once.
            var silence = new SmartSilenceProvider(reader, () => settings.SmartSilenceEnabled, () => settings.SilenceThresholdDbfs, () => settings.SilenceDurationSeconds);
            ISampleProvider provider = ToMixerFormat(silence);
            Deck loaded = decks[deck];
            loaded.Song = entry.Song;
            loaded.Reader = reader;
            loaded.Silence = silence;
            // PlayDeck sets the gain through ApplyVolumes before the deck joins the mixer.
            loaded.Gain = new VolumeSampleProvider(provider);
        }
        catch (Exception ex)
        {
            reader?.Dispose();
            Status.Text = $"Cannot open {entry.Song.Display}: {ex.Message}";
            return false;
        }

        StartWaveformAnalysis(deck, entry.Song.Path);
        (deck == 0 ? SongA : SongB).Text = entry.Song.Display;
        return true;
    }

    private void PlayDeck(int deck)
    {
        if (decks[deck].Reader is null && !LoadNext(deck)) return;
        Deck d = decks[deck];
        if (d.Playing) return;
        OnBedMusicStarting();
        rotationStarted = true;
        bedPlaybackSessionStarted = true;
        // Music playing again ends the suppression that NEXT SONG set for auto BED.
        bedIdleAutoSuppressed = false;
        d.Playing = true;
        // The gain is set before the deck joins the mixer, so it starts at its rotation level.
        ApplyVolumes();
        mixer.AddMixerInput(d.Gain!);
        // A paused song resumes without a second history row.
        if (d.Started) return;
        d.Started = true;
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO history(song_id,title,artist,played_utc) VALUES($song,$title,$artist,$played)";
            Bind(cmd, ("$song", d.Song!.Id), ("$title", d.Song.Title), ("$artist", d.Song.Artist), ("$played", DateTime.UtcNow.ToString("o")));
            cmd.ExecuteNonQuery();
        }
        RefreshData();
    }

    private void PauseDeck(int deck)
    {
        if (decks[deck].Gain is { } gain) mixer.RemoveMixerInput(gain);
        decks[deck].Playing = false;
        // Pausing or clearing the incoming deck ends a crossfade, so the playing song stays up.
        if (transitioning && deck != active) MakeActive(active);
    }

    private void ClearDeck(int deck)
    {
        PauseDeck(deck);
        decks[deck].Reader?.Dispose();
        // A fresh deck clears Song, Playing, Silence and Gain together.
        decks[deck] = new Deck();
        ClearWaveform(deck);
        (deck == 0 ? SongA : SongB).Text = "";
        (deck == 0 ? TimeA : TimeB).Text = "";
    }

    private void PrepareStandby()
    {
        if (decks[1 - active].Reader is null) LoadNext(1 - active);
    }

    // Makes a deck the rotation's active one at full gain, the other silent, with no crossfade
    // running.
    private void MakeActive(int deck)
    {
        transitioning = false;
        active = deck;
        autoGainA = deck == 0 ? 1 : 0;
        autoGainB = 1 - autoGainA;
    }

    private void SkipToNext(int deck)
    {
        ClearDeck(deck);
        MakeActive(1 - deck);
        PlayDeck(active);
        PrepareStandby();
    }

    // The standby deck starts silent; Timer_Tick then crosses the two gains over CrossfadeSeconds.
    private void BeginCrossfade()
    {
        if (active == 0) autoGainB = 0; else autoGainA = 0;
        PlayDeck(1 - active);
        transitioning = decks[1 - active].Playing;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        Deck current = decks[active];
        if (!transitioning && current.Playing && current.Reader is { } reader)
        {
            // A track is over at its end, or when smart silence asks to skip a long silence.
            bool ended = reader.Position >= reader.Length || current.Silence?.SkipRequested == true;
            // An armed talk break takes the next song's place: the BED starts and holds until
            // NEXT SONG. If the BED cannot start, the rotation goes on below.
            if (talkBreakArmed && (ended || bedSettings.TalkStart == "Immediately"))
            {
                StartBed(true);
                talkBreakHolding = bedTargetPlaying;
                talkBreakArmed = false;
            }
            if (!talkBreakArmed && !talkBreakHolding && (ended || (reader.TotalTime - reader.CurrentTime).TotalSeconds <= CrossfadeSeconds.Value))
                BeginCrossfade();
            // A track that ends with nothing crossing in (a held break, an empty queue) leaves
            // its deck.
            if (ended && !transitioning) ClearDeck(active);
        }

        if (transitioning)
        {
            // The step is sized like UpdateBedPlayback's, so the crossing takes CrossfadeSeconds
            // when this runs every 0.1 s; the 0.1 floor makes a zero time a cut.
            float step = (float)(0.1 / Math.Max(0.1, CrossfadeSeconds.Value));
            float incoming = Math.Min(1, (active == 0 ? autoGainB : autoGainA) + step);
            autoGainA = active == 0 ? 1 - incoming : incoming;
            autoGainB = 1 - autoGainA;
            if (incoming >= 1)
            {
                ClearDeck(active);
                MakeActive(1 - active);
                PrepareStandby();
            }
        }

        // BED NOW: after its 3 s fade the music pauses and waits for NEXT SONG.
        if (bedNowFading && (DateTime.UtcNow - bedNowFadeStart).TotalSeconds >= 3)
        {
            PauseDeck(0);
            PauseDeck(1);
            bedNowFading = false;
        }
        UpdateBedPlayback();
    }

    private void ApplyVolumes()
    {
        // BED NOW fades the music out over the same 3 s its status text counts.
        double bedNow = bedNowFading ? Math.Max(0, 1 - (DateTime.UtcNow - bedNowFadeStart).TotalSeconds / 3) : 1;
        if (decks[0].Gain is { } a) a.Volume = (float)(autoGainA * bedNow * MicDuckingFactor);
        if (decks[1].Gain is { } b) b.Volume = (float)(autoGainB * bedNow * MicDuckingFactor);
        // Master is what the broadcast gets; monitor is what the speakers play.
        onlineOutputGain = (float)(MasterVolume.Value / 100);
        broadcastTap.MonitorGain = localOutputGain = (float)(MonitorVolume.Value / 100);
    }

    // The sliders fire while InitializeComponent sets them, before the mixer and its tap exist.
    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (broadcastTap is not null) ApplyVolumes();
    }

    private void RenderProgress(object? sender, EventArgs e)
    {
        for (int deck = 0; deck < decks.Length; deck++)
        {
            if (decks[deck].Reader is not { } reader) continue;
            double elapsed = reader.CurrentTime.TotalSeconds;
            RenderWaveform(deck, elapsed);
            (deck == 0 ? TimeA : TimeB).Text = $"{Minutes(elapsed)} / -{Minutes(Math.Max(0, reader.TotalTime.TotalSeconds - elapsed))}";
        }
    }

    private void PlayClicked(int deck)
    {
        lastManualDeck = deck;
        // While the active deck plays, Play on the other deck crosses over to it. Otherwise (the
        // first Play too) this deck becomes the active one of the rotation.
        if (decks[active].Playing)
        {
            if (deck != active && !transitioning) BeginCrossfade();
            return;
        }
        MakeActive(deck);
        PlayDeck(deck);
        PrepareStandby();
    }

    private void PlayA_Click(object sender, RoutedEventArgs e) => PlayClicked(0);
    private void PlayB_Click(object sender, RoutedEventArgs e) => PlayClicked(1);
    private void PauseA_Click(object sender, RoutedEventArgs e) { lastManualDeck = 0; PauseDeck(0); }
    private void PauseB_Click(object sender, RoutedEventArgs e) { lastManualDeck = 1; PauseDeck(1); }
    private void StopA_Click(object sender, RoutedEventArgs e) { lastManualDeck = 0; ClearDeck(0); }
    private void StopB_Click(object sender, RoutedEventArgs e) { lastManualDeck = 1; ClearDeck(1); }

    // One vertical slider per band of generalEq in EqHost, its dB value above and its frequency
    // below.
    private void InitializeEqualizer()
    {
        var scope = new EqualizerScope { eq = generalEq };
        for (int i = 0; i < Equalizer.Bands.Length; i++)
        {
            var value = new TextBlock { Text = "0", HorizontalAlignment = HorizontalAlignment.Center };
            var slider = new Slider { Orientation = Orientation.Vertical, Minimum = -12, Maximum = 12, Height = 90, HorizontalAlignment = HorizontalAlignment.Center };
            slider.ValueChanged += new EqualizerBandSlider { scope = scope, index = i, slider = slider, value = value }.OnSliderChanged;
            double hz = Equalizer.Bands[i];
            var frequency = new TextBlock { Text = hz >= 1000 ? $"{hz / 1000}k" : $"{hz}", FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
            value.SetResourceReference(TextBlock.ForegroundProperty, "ThemeForeground");
            frequency.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMuted");
            var band = new StackPanel { Margin = new Thickness(4, 0, 4, 0) };
            band.Children.Add(value);
            band.Children.Add(slider);
            band.Children.Add(frequency);
            EqHost.Children.Add(band);
        }
    }
}
