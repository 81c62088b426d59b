/*
 * Runs a one-second stereo sine at the centre frequency of band 2 through the equalizer. With +12
 * dB the amplitude rises about fourfold, and with 0 dB on every band the samples stay identical.
 */
using Xunit;

namespace DalleRio.Tests;

public class EqualizerTests
{
    /// <summary>
    /// Only the second half is measured, so the start of the filtered signal does not count.
    /// </summary>
    static double Rms(float[] s) => Math.Sqrt(s.Skip(s.Length / 2).Average(x => (double)x * x));

    [Fact]
    public void BoostOnABandRaisesASineAtItsFrequency()
    {
        var eq = new Equalizer();
        eq.Set(2, 12);
        var signal = TestSource.Sine(1, 0.1f, (float)Equalizer.Bands[2]);
        double before = Rms(signal);

        eq.Process(signal, 0, signal.Length, 1);

        // +12 dB is about four times the amplitude.
        Assert.InRange(Rms(signal) / before, 3.5, 4.5);
    }

    [Fact]
    public void ZeroDecibelsOnEveryBandLeavesTheSignalUnchanged()
    {
        var eq = new Equalizer();
        for (int band = 0; band < Equalizer.Bands.Length; band++) eq.Set(band, 0);
        var signal = TestSource.Sine(1, 0.1f, (float)Equalizer.Bands[2]);
        var output = (float[])signal.Clone();

        eq.Process(output, 0, output.Length, 1);

        Assert.Equal(signal, output);
    }
}
