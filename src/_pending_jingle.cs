// PLACEHOLDER: the jingle/BED helper replaces this file with the real code and deletes it.
using NAudio.Wave; using NAudio.Wave.SampleProviders; using System.Windows;
namespace DalleRio;
public sealed class JingleConfig { public int Count { get; set; } = 16; public float Volume { get; set; } = 1f; public List<string?> Files { get; set; } = new(); }
internal sealed class JingleVoice { public AudioFileReader Reader = null!; public ISampleProvider Provider = null!; public VolumeSampleProvider Gain = null!; }
public sealed class JingleWindowPlacement { public double Left { get; set; } public double Top { get; set; } public double Width { get; set; } public double Height { get; set; } }
public partial class MainWindow {
    private sealed partial class LoopingBed { public LoopingBed(AudioFileReader reader) { this.reader = reader; source = reader; } public WaveFormat WaveFormat => throw new NotImplementedException(); public int Read(float[] b, int o, int c) => throw new NotImplementedException(); }
    private void InitializeBedPlayer() { }
    private void SaveBedSettings() => throw new NotImplementedException();
    private void BedPlayerWindow_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
}
