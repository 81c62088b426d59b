using NAudio.Wave;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace DalleRio;

public partial class MainWindow
{
    private static readonly string BedFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudio", "bed-player.json");
    // The unsaved window position is NaN, which plain JSON numbers cannot hold.
    private static readonly JsonSerializerOptions BedJson = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    private sealed partial class LoopingBed
    {
        public LoopingBed(AudioFileReader reader)
        {
            this.reader = reader;
            source = ToMixerFormat(reader);
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int total = 0;
            bool rewound = false;
            // The whole request is filled, because the mixer drops an input that returns less.
            // The resampler keeps its state across the rewind, so the loop point has no gap.
            while (total < count)
            {
                int read = source.Read(buffer, offset + total, count - total);
                if (read > 0) { total += read; rewound = false; continue; }
                // Nothing even right after a rewind means an empty file; stop instead of spinning.
                if (rewound) break;
                reader.Position = 0;
                rewound = true;
            }
            return total;
        }
    }

    private void InitializeBedPlayer()
    {
        try
        {
            if (File.Exists(BedFile))
                bedSettings = JsonSerializer.Deserialize<BedSettings>(File.ReadAllText(BedFile), BedJson) ?? new BedSettings();
        }
        catch { bedSettings = new BedSettings(); }
    }

    private void SaveBedSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BedFile)!);
            File.WriteAllText(BedFile, JsonSerializer.Serialize(bedSettings, BedJson));
        }
        catch { /* BED settings are never worth disturbing Studio. */ }
    }

    private void BedPlayerWindow_Click(object sender, RoutedEventArgs e)
    {
        ShowBedWindow();
    }
}
