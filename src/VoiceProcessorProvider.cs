/*
 * Reshapes each mic buffer in place after reading it from the source: tone filters, de-essing, a
 * linked compressor, a gate and soft clipping. The settings are chosen on each call from the
 * preset callback. Filter, envelope and gain state persists across Read calls, so consecutive
 * buffers are treated as one continuous signal. Only the first two channels of each frame are
 * processed; any further channels keep the source samples.
 */
using NAudio.Wave;

namespace DalleRio;

// Live presenter voice processing for the mic path. One-pole filters
// (HPF 78Hz, bass band ~210Hz, presence ~2.6kHz, treble ~5.9kHz) shape the
// tone, a de-esser tames the top band, then a compressor with makeup and a
// soft downward gate feed a tanh limiter. Per-channel state, so it handles
// mono and stereo. The preset is read live, so changing it requires no restart.
public sealed class VoiceProcessorProvider : ISampleProvider
{
    readonly ISampleProvider source;
    readonly Func<bool> enabled;
    readonly Func<string> preset;
    readonly Func<float> customBass;
    readonly Func<float> customPresence;
    readonly Func<float> customCompression;
    readonly Func<float> customGate;
    /// <summary>
    /// Envelope, compressor gain and gate gain are shared across channels, so stereo is compressed
    /// and gated as one linked signal. The arrays hold per-channel filter state.
    /// </summary>
    float envelope;
    float gain = 1f;
    float gateGain = 1f;
    readonly float[] hp = new float[2], prev = new float[2], bass = new float[2], presence = new float[2], treble = new float[2];

    public VoiceProcessorProvider(ISampleProvider source, Func<bool> enabled, Func<string> preset, Func<float>? customBass = null, Func<float>? customPresence = null, Func<float>? customCompression = null, Func<float>? customGate = null)
    {
        this.source = source; this.enabled = enabled; this.preset = preset;
        this.customBass = customBass ?? (() => 0.25f); this.customPresence = customPresence ?? (() => 0.35f);
        this.customCompression = customCompression ?? (() => 3.2f); this.customGate = customGate ?? (() => -55f);
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    static float Clamp(float v, float lo, float hi) => MathF.Max(lo, MathF.Min(hi, v));

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        string preset = this.preset();
        // When disabled or set to Natural, the source samples are returned untouched and all
        // filter state stays frozen.
        if (!enabled() || preset == "Natural") return read;

        float bassAmount, presenceAmount, knee, ratio, gateDb, makeup;
        switch (preset)
        {
            case "Deep Radio":       bassAmount = .78f; presenceAmount = .12f; knee = -29f; ratio = 5f; gateDb = -51f; makeup = 1.55f; break;
            case "Bright & Clear":   bassAmount = -.12f; presenceAmount = .90f; knee = -25f; ratio = 3f; gateDb = -55f; makeup = 1.34f; break;
            case "Custom":           bassAmount = Clamp(customBass(), -.6f, 1.2f); presenceAmount = Clamp(customPresence(), -.5f, 1.3f); knee = -25f;
                ratio = Clamp(customCompression(), 1f, 8f); gateDb = Clamp(customGate(), -75, -25); makeup = 1.35f; break;
            default:                 bassAmount = .42f; presenceAmount = .40f; knee = -27f; ratio = 3.8f; gateDb = -55f; makeup = 1.45f; break; // Broadcast Warm
        }

        int ch = Math.Max(1, WaveFormat.Channels);
        float fs = WaveFormat.SampleRate;
        // One-pole coefficients. At 44100 Hz the 78 Hz high-pass gives a = exp(-2π·78/44100) ≈
        // 0.989.
        float a = MathF.Exp(-2f * MathF.PI * 78f / fs);
        float lb = 1f - MathF.Exp(-2f * MathF.PI * 210f / fs);
        float lp = 1f - MathF.Exp(-2f * MathF.PI * 2600f / fs);
        float ht = 1f - MathF.Exp(-2f * MathF.PI * 5900f / fs);
        // These give a 4 ms attack and a 105 ms release; at 44100 Hz the attack coefficient is 1 -
        // exp(-1/176.4) ≈ 0.0057 per frame.
        float attack = 1f - MathF.Exp(-1f / (0.004f * fs));
        float release = 1f - MathF.Exp(-1f / (0.105f * fs));
        float gateAttack = 1f - MathF.Exp(-1f / (0.012f * fs));
        float gateRelease = 1f - MathF.Exp(-1f / (0.18f * fs));
        var clean = new float[2];
        // Steps one frame at a time, and the index checks handle a trailing partial frame.
        for (int frame = offset; frame < offset + read; frame += ch)
        {
            float peak = 0f;
            for (int c = 0; c < Math.Min(ch, 2); c++)
            {
                int idx = frame + c; if (idx >= offset + read) break;
                float x = buffer[idx];
                float h = a * (hp[c] + x - prev[c]); hp[c] = h; prev[c] = x;
                bass[c] += lb * (h - bass[c]); presence[c] += lp * (h - presence[c]); treble[c] += ht * (h - treble[c]);
                // Negative amounts cut rather than boost. bassAmount scales the low band, and
                // presenceAmount scales h - presence, which is the content above about 2.6 kHz.
                h += bassAmount * bass[c] + presenceAmount * (h - presence[c]);
                // de-esser: attenuate the band above the treble corner only as it crosses its limit
                float hiBand = h - treble[c];
                float hiMag = MathF.Abs(hiBand);
                // Example: hiMag 0.13 gives 0.065/0.13 = 0.5, so 34% of the band is removed. The
                // clamp at 0.4 caps the removal at 40.8%.
                if (hiMag > 0.065f) h -= hiBand * (1f - Clamp(0.065f / hiMag, 0.4f, 1f)) * 0.68f;
                clean[c] = h;
                peak = MathF.Max(peak, MathF.Abs(h));
            }
            envelope += (peak > envelope ? attack : release) * (peak - envelope);
            float envDb = 20f * MathF.Log10(MathF.Max(envelope, 1e-7f));
            // Above the knee, level rises by only 1/ratio. For Broadcast Warm with a -15 dB
            // envelope, -27 + 12/3.8 + 15 ≈ -8.8 dB, which is a target gain of about 0.36.
            float gainRedDb = envDb > knee ? knee + (envDb - knee) / ratio - envDb : 0f;
            float targetGain = MathF.Pow(10f, gainRedDb / 20f);
            // Gain falls at the attack rate and recovers at the release rate.
            gain += (targetGain < gain ? attack : release) * (targetGain - gain);
            // Below the gate level the target is 0.1 (-20 dB). The gate opens over about 12 ms and
            // closes over about 180 ms.
            float targetGate = envDb < gateDb ? 0.1f : 1f;
            gateGain += (targetGate > gateGain ? gateAttack : gateRelease) * (targetGate - gateGain);
            for (int c = 0; c < Math.Min(ch, 2); c++)
            {
                int idx = frame + c;
                if (idx >= offset + read) break;
                float y = clean[c] * gain * gateGain * makeup;
                // Output magnitude stays below 0.95 whatever the gain.
                buffer[idx] = MathF.Tanh(y * 1.18f) * .95f; // drive: ~+1.4dB level, soft saturation
            }
        }
        return read;
    }
}
