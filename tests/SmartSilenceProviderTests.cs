using Xunit;

namespace DalleRio.Tests;

public class SmartSilenceProviderTests
{
    // -50 dBFS is an amplitude of about 0.00316; 0.001 (-60 dBFS) counts as silence.
    const int Threshold = -50;

    [Fact]
    public void LeadingSilenceIsTrimmed()
    {
        var sound = TestSource.Sine(0.1, 0.5f);
        sound[0] = 0.5f; // the first sample is already sound
        var smart = new SmartSilenceProvider(new TestSource([.. TestSource.Constant(0.5, 0f), .. sound]), () => true, () => Threshold, () => 3);

        var output = TestSource.ReadAll(smart, sound.Length + 100);

        Assert.Equal(sound, output[..sound.Length]);
        // The source has ended, so the rest is zero padding.
        Assert.All(output[sound.Length..], s => Assert.Equal(0f, s));
    }

    [Fact]
    public void SkipIsRequestedAfterTheConfiguredSecondsBelowTheThreshold()
    {
        var smart = new SmartSilenceProvider(new TestSource([.. TestSource.Constant(2, 0.5f), .. TestSource.Constant(2, 0.001f)]), () => true, () => Threshold, () => 1);

        // Two seconds of sound: longer than the duration, but no skip.
        TestSource.ReadAll(smart, 2 * 44100 * 2);
        Assert.False(smart.SkipRequested);
        TestSource.ReadAll(smart, (int)(0.9 * 44100) * 2);
        Assert.False(smart.SkipRequested);
        TestSource.ReadAll(smart, (int)(0.2 * 44100) * 2);
        Assert.True(smart.SkipRequested);
    }

    [Fact]
    public void NothingIsTouchedWhileDisabled()
    {
        float[] input = [.. TestSource.Constant(1, 0f), .. TestSource.Sine(0.5, 0.5f), .. TestSource.Constant(2, 0.001f)];
        var smart = new SmartSilenceProvider(new TestSource(input), () => false, () => Threshold, () => 1);

        var output = TestSource.ReadAll(smart, input.Length + 100);

        Assert.Equal(input, output);
        Assert.False(smart.SkipRequested);
    }
}
