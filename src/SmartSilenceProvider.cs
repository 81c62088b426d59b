/*
 * Passes audio through while watching it for silence. When enabled, it drops leading quiet until
 * the first frame above the threshold, then counts consecutive quiet frames. It raises
 * SkipRequested once that run, or the leading quiet, lasts long enough. The flag is only set here:
 * a caller polls SkipRequested, and Reset clears the counters and the flag. When disabled, it is a
 * plain pass-through.
 */
using NAudio.Wave;

namespace DalleRio;

internal sealed class SmartSilenceProvider(ISampleProvider source, Func<bool> enabled, Func<int> thresholdDbfs, Func<int> durationSeconds) : ISampleProvider
{
    private long silentFrames;
    private long leadingFrames;
    private int hasSound;
    private int skipRequested;
    public WaveFormat WaveFormat => source.WaveFormat;
    public bool SkipRequested => Volatile.Read(ref skipRequested) != 0;
    public void Reset() { Interlocked.Exchange(ref silentFrames, 0); Interlocked.Exchange(ref leadingFrames, 0); Volatile.Write(ref skipRequested, 0); }
    private float[] scratch = Array.Empty<float>();
    public int Read(float[] buffer, int offset, int count)
    {
        if (!enabled()) return source.Read(buffer, offset, count);
        // The threshold in dBFS is clamped to -90..-10 and turned into a linear amplitude; for
        // example, -50 gives 10^(-2.5) ≈ 0.0032. A frame counts as sound when any of its channels
        // exceeds that amplitude.
        float amp = (float)Math.Pow(10, Math.Clamp(thresholdDbfs(), -90, -10) / 20.0);
        int written = 0, guard = 0;
        // Up to 16 source reads refill whatever leading-silence trimming removed. Any remainder is
        // then zeroed and count is returned, so callers always get a full buffer.
        while (written < count && guard++ < 16)
        {
            int want = count - written;
            if (scratch.Length < want) scratch = new float[want];
            int get = source.Read(scratch, 0, want);
            if (get <= 0) break;
            int keepFrom = 0;
            // Leading silence: drop everything until the first sound frame.
            if (Volatile.Read(ref hasSound) == 0)
            {
                keepFrom = get;
                for (int i = 0; i + channels <= get; i += channels)
                {
                    bool sound = false;
                    for (int c = 0; c < channels; c++) if (Math.Abs(scratch[i + c]) > amp) { sound = true; break; }
                    if (sound) { keepFrom = i; Volatile.Write(ref hasSound, 1); break; }
                }
                Interlocked.Add(ref leadingFrames, keepFrom / channels);
                // Thirty seconds of leading quiet also requests a skip, which is 1,323,000 frames
                // at 44100 Hz.
                if (Interlocked.Read(ref leadingFrames) >= sampleRate * 30)
                    Volatile.Write(ref skipRequested, 1);
            }
            int keep = get - keepFrom;
            if (keep > 0)
            {
                Array.Copy(scratch, keepFrom, buffer, offset + written, keep);
                if (Volatile.Read(ref hasSound) != 0)
                    for (int i = keepFrom; i + channels <= get; i += channels)
                    {
                        bool sound = false;
                        for (int c = 0; c < channels; c++) if (Math.Abs(scratch[i + c]) > amp) { sound = true; break; }
                        // Any sound frame restarts the count. With a 5 s duration at 44100 Hz, the
                        // skip fires after 220,500 consecutive quiet frames; the duration is
                        // clamped to 1..15 s.
                        if (sound) Interlocked.Exchange(ref silentFrames, 0);
                        else if (Interlocked.Increment(ref silentFrames) >= sampleRate * Math.Clamp(durationSeconds(), 1, 15)) Volatile.Write(ref skipRequested, 1);
                    }
                written += keep;
            }
        }
        if (written < count) Array.Clear(buffer, offset + written, count - written);
        return count;
    }
    /// <summary>
    /// Channel count and sample rate are captured once at construction, so later format changes in
    /// the source are not seen.
    /// </summary>
    private readonly int channels = source.WaveFormat.Channels;
    private readonly int sampleRate = source.WaveFormat.SampleRate;
}
