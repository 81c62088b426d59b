namespace DalleRio;

/// <summary>
/// The mixer's graphic equalizer: one peaking biquad per band on 44.1 kHz interleaved stereo.
/// </summary>
public sealed class Equalizer
{
    // Centre frequencies in Hz; the mixer builds one slider per entry.
    public static readonly double[] Bands = { 60, 250, 1000, 4000, 12000 };
    private const double SampleRate = 44100, Q = 1.0;
    // Per band b0, b1, b2, a1, a2 (divided by a0). Null while the band is at 0 dB, so the band is
    // skipped and leaves the signal exactly as it was.
    private readonly double[]?[] coefficients = new double[]?[Bands.Length];
    // Transposed direct form II state: z1 and z2 per band and channel, at [band * 4 + channel * 2].
    private readonly double[] state = new double[Bands.Length * 4];

    public void Set(int band, double gainDb)
    {
        if (gainDb == 0) { coefficients[band] = null; return; }
        // Peaking filter of the RBJ audio EQ cookbook; A is the square root of the linear gain.
        double a = Math.Pow(10, gainDb / 40), w = 2 * Math.PI * Bands[band] / SampleRate;
        double alpha = Math.Sin(w) / (2 * Q), cos = Math.Cos(w), a0 = 1 + alpha / a;
        // A new array is swapped in whole, so the audio thread never reads half-written values.
        coefficients[band] = new[] { (1 + alpha * a) / a0, -2 * cos / a0, (1 - alpha * a) / a0, -2 * cos / a0, (1 - alpha / a) / a0 };
    }

    public void Process(float[] buffer, int offset, int count, float gain)
    {
        for (int band = 0; band < Bands.Length; band++)
        {
            if (coefficients[band] is not { } c) continue;
            for (int i = 0; i < count; i++)
            {
                // Samples alternate left, right, so the channel is the index's lowest bit.
                int z = band * 4 + (i & 1) * 2;
                double x = buffer[offset + i], y = c[0] * x + state[z];
                state[z] = c[1] * x - c[3] * y + state[z + 1];
                state[z + 1] = c[2] * x - c[4] * y;
                buffer[offset + i] = (float)y;
            }
        }
        if (gain != 1) for (int i = offset; i < offset + count; i++) buffer[i] *= gain;
    }
}
