// PLACEHOLDER: the decks helper replaces this file with the real code and deletes it.
using NAudio.Wave; using NAudio.Wave.SampleProviders; using System.Windows; using System.Windows.Controls;
namespace DalleRio;
internal sealed class Deck { public Song? Song; public AudioFileReader? Reader; public bool Playing; public VolumeSampleProvider? Gain; public SmartSilenceProvider? Silence; }
public sealed class Equalizer { public void Set(int band, double gainDb) => throw new NotImplementedException(); public void Process(float[] buffer, int offset, int count, float gain) => throw new NotImplementedException(); }
public partial class MainWindow {
    private sealed partial class ac { public kdc kd = null!; public int index; public Slider slider = null!; public TextBlock value = null!; }
    private sealed class kdc { public Equalizer eq = null!; }
    private void PlayDeck(int deck) => throw new NotImplementedException();
    private void ClearDeck(int deck) => throw new NotImplementedException();
    private bool LoadNext(int deck) => throw new NotImplementedException();
    private void PrepareStandby() => throw new NotImplementedException();
    private void SkipToNext(int deck) => throw new NotImplementedException();
    private void ApplyVolumes() => throw new NotImplementedException();
    private void Timer_Tick(object? sender, EventArgs e) => throw new NotImplementedException();
    private void RenderProgress(object? sender, EventArgs e) => throw new NotImplementedException();
    private void PlayA_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PauseA_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void StopA_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PlayB_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void PauseB_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void StopB_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException();
    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => throw new NotImplementedException();
}
