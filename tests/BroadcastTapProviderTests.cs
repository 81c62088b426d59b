/*
 * Tests that the broadcast tap gives both callbacks the unscaled program and scales only its
 * returned output by the monitor gain. They also check that a NaN gain plays at unity, and that
 * the latest mic frame is subtracted when mic monitoring is off.
 */
using Xunit;

namespace DalleRio.Tests;

public class BroadcastTapProviderTests
{
    /// <summary>
    /// At 44.1 kHz stereo, 0.05 s is 2205 frames, or 4410 interleaved samples, and each test reads
    /// them in one call.
    /// </summary>
    static readonly float[] Program = TestSource.Sine(0.05, 0.4f);

    [Fact]
    public void CallbacksSeeTheSamplesBeforeMonitorGain()
    {
        float[]? shared = null, samples = null;
        var tap = new BroadcastTapProvider(new TestSource(Program)) { MonitorGain = 0.5f };
        // A range slice copies the window, so any scaling of the buffer afterwards cannot change
        // what was captured.
        tap.ProcessShared = (b, o, n) => shared = b[o..(o + n)];
        tap.Samples = (b, o, n) => samples = b[o..(o + n)];

        var output = TestSource.ReadAll(tap, Program.Length);

        Assert.Equal(Program, shared);
        Assert.Equal(Program, samples);
        Assert.Equal(Program.Select(s => s * 0.5f), output);
    }

    [Fact]
    public void NonFiniteGainPlaysAtUnity()
    {
        var tap = new BroadcastTapProvider(new TestSource(Program)) { MonitorGain = float.NaN };

        Assert.Equal(Program, TestSource.ReadAll(tap, Program.Length));
    }

    [Fact]
    public void LastMicFrameIsSubtractedWhenMonitoringIsOff()
    {
        var mic = TestSource.Sine(0.05, 0.1f);
        var tap = new BroadcastTapProvider(new TestSource(Program)) { MicMonitorEnabled = () => false, MicFrame = () => mic };

        var output = TestSource.ReadAll(tap, Program.Length);

        // The mic frame is also 0.05 s long, so Zip pairs every program sample with one mic
        // sample.
        Assert.Equal(Program.Zip(mic, (p, m) => p - m), output);
    }
}
