/*
 * Runs half a second of a 0.3-amplitude sine through the voice processor. It checks that the
 * samples pass through when disabled or on Natural, change under Deep Radio, and are clamped for
 * Custom values.
 */
using Xunit;

namespace DalleRio.Tests;

public class VoiceProcessorProviderTests
{
    static readonly float[] Voice = TestSource.Sine(0.5, 0.3f);

    /// <summary>
    /// Every setting is passed as a lambda returning a fixed value, and each test overrides only
    /// what it needs.
    /// </summary>
    static float[] Process(Func<bool> enabled, string preset, float bass = 0.25f, float presence = 0.35f, float compression = 3.2f, float gate = -55f) =>
        TestSource.ReadAll(new VoiceProcessorProvider(new TestSource(Voice), enabled, () => preset, () => bass, () => presence, () => compression, () => gate), Voice.Length);

    [Fact]
    public void DisabledOrNaturalPassesThrough()
    {
        Assert.Equal(Voice, Process(() => false, "Deep Radio"));
        Assert.Equal(Voice, Process(() => true, "Natural"));
    }

    [Fact]
    public void PresetChangesTheSamples()
    {
        Assert.NotEqual(Voice, Process(() => true, "Deep Radio"));
    }

    [Fact]
    public void CustomValuesAreClamped()
    {
        var outOfRange = Process(() => true, "Custom", bass: 5f, presence: 9f, compression: 50f, gate: -200f);
        // The values the test treats as limits must give exactly the same samples as the values
        // beyond them.
        var limits = Process(() => true, "Custom", bass: 1.2f, presence: 1.3f, compression: 8f, gate: -75f);

        Assert.Equal(limits, outOfRange);
    }
}
