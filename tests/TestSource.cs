using NAudio.Wave;

namespace DalleRio.Tests;

// Plays a fixed float array as 44.1 kHz stereo, then ends.
sealed class TestSource(float[] samples) : ISampleProvider
{
    int position;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    public int Read(float[] buffer, int offset, int count)
    {
        int n = Math.Min(count, samples.Length - position);
        Array.Copy(samples, position, buffer, offset, n);
        position += n;
        return n;
    }

    // Interleaved stereo: a sine (440 Hz unless given) of the given amplitude, the same on both
    // channels.
    public static float[] Sine(double seconds, float amplitude, float hz = 440f)
    {
        var s = new float[(int)(44100 * seconds) * 2];
        for (int i = 0; i < s.Length; i++) s[i] = amplitude * MathF.Sin(2f * MathF.PI * hz * (i / 2) / 44100f);
        return s;
    }

    public static float[] Constant(double seconds, float value)
    {
        var s = new float[(int)(44100 * seconds) * 2];
        Array.Fill(s, value);
        return s;
    }

    public static float[] ReadAll(ISampleProvider provider, int count)
    {
        var buffer = new float[count];
        int read = provider.Read(buffer, 0, count);
        return buffer[..read];
    }
}
