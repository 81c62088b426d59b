/*
 * Checks that LastFrame keeps its own copy of the samples just read, so overwriting the caller's
 * buffer afterwards leaves it equal to the input.
 */
using Xunit;

namespace DalleRio.Tests;

public class MicCaptureProviderTests
{
    [Fact]
    public void LastFrameIsACopyOfTheFrameJustRead()
    {
        var input = TestSource.Sine(0.01, 0.2f);
        var capture = new MicCaptureProvider(new TestSource(input));
        var buffer = new float[input.Length + 10];

        int read = capture.Read(buffer, 10, input.Length);
        Array.Fill(buffer, 1f);

        Assert.Equal(input.Length, read);
        Assert.Equal(input, capture.LastFrame);
    }
}
