// Stand-in for NAudio.WinForms' WaveOut, which the package registry here does not serve. It holds
// only the two members the app calls (the output device list in Audio Settings), and asks winmm
// for them through NAudio.WinMM's public WaveInterop, as the real class does.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

public static class WaveOut
{
    public static int DeviceCount => WaveInterop.waveOutGetNumDevs();

    public static WaveOutCapabilities GetCapabilities(int devNumber)
    {
        var caps = new WaveOutCapabilities();
        MmException.Try(WaveInterop.waveOutGetDevCaps((IntPtr)devNumber, out caps, Marshal.SizeOf(caps)), "waveOutGetDevCaps");
        return caps;
    }
}
