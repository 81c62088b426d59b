using NAudio.Wave;

namespace DalleRio;

public sealed class BroadcastTapProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    public Action<float[], int, int>? Samples;
    public Action<float[], int, int>? ProcessShared;
    public Func<float[]?>? MicFrame;
    public Func<bool>? MicMonitorEnabled;
    // Master fader for this output. The callbacks below see the samples
    // before the fader gain is applied.
    public volatile float MonitorGain = 1f;
    public BroadcastTapProvider(ISampleProvider source) => this.source = source;
    public WaveFormat WaveFormat => source.WaveFormat;
    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        if (read <= 0) return read;
        // Callback failures are swallowed so a faulty consumer cannot stop audio output.
        try { ProcessShared?.Invoke(buffer, offset, read); } catch (Exception) { }
        try { Samples?.Invoke(buffer, offset, read); } catch (Exception) { }
        // When mic monitoring is off, subtract the mic's last frame so the
        // output does not play the mic back.
        if (MicMonitorEnabled?.Invoke() == false && MicFrame?.Invoke() is { } mic && mic.Length == read)
            for (int i = 0; i < read; i++) buffer[offset + i] -= mic[i];
        // Read once into a local, so the value cannot change partway through the loop.
        float gain = MonitorGain;
        // Non-finite gain falls back to unity, and any other value is held to 0..1.
        if (!float.IsFinite(gain)) gain = 1f;
        gain = Math.Clamp(gain, 0f, 1f);
        // Unity fast path: skip the loop at full gain.
        if (gain != 1f) for (int i = offset; i < offset + read; i++) buffer[i] *= gain;
        return read;
    }
}
