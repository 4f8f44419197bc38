using System;
using LorsaLor.Audio;

namespace LorsaLor.Streamlabs;

/// <summary>The sync test's sound: a 1 kHz beep of a tenth of a second at the start of every second
/// of the mixer's clock, which is when the flash is drawn (frame 0, Fps, 2·Fps…).</summary>
public sealed class BeepFeed : IAudioFeed
{
    private const int Hz = 1000, Length = AudioFormat.Rate / 10;
    private const float Level = 0.5f;

    public string Name => "beep";

    public void Read(Span<float> stereo, long position)
    {
        for (int i = 0; i < stereo.Length / AudioFormat.Channels; i++)
        {
            long at = (position + i) % AudioFormat.Rate;
            float v = at < Length ? Level * MathF.Sin(2 * MathF.PI * Hz * at / AudioFormat.Rate) : 0;
            for (int c = 0; c < AudioFormat.Channels; c++) stereo[i * AudioFormat.Channels + c] = v;
        }
    }

    public void Dispose() { }
}
