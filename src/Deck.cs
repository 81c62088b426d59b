using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DalleRio;

/// <summary>
/// One of the two players. A loaded deck's chain is Reader → Silence → 44.1 kHz stereo → Gain,
/// and Gain is in the mixer while Playing.
/// </summary>
internal sealed class Deck
{
    public Song? Song;
    public AudioFileReader? Reader;
    public bool Playing;
    // Set once the loaded song has begun, so a later Play resumes it rather than starting it anew.
    public bool Started;
    public VolumeSampleProvider? Gain;
    public SmartSilenceProvider? Silence;
}
