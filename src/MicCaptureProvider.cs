using NAudio.Wave;

namespace DalleRio;

// Pass-through tap that keeps a copy of the most recent mic frame, so the
// broadcast path can subtract it when mic monitoring is off.
public sealed class MicCaptureProvider : ISampleProvider
{
    readonly ISampleProvider source;
    public float[]? LastFrame { get; private set; }
    public MicCaptureProvider(ISampleProvider source) => this.source = source;

    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        // A new array each call, so a reader holding the previous frame never sees it overwritten
        // mid-use.
        var frame = new float[read];
        Array.Copy(buffer, offset, frame, 0, read);
        LastFrame = frame;
        return read;
    }
}
