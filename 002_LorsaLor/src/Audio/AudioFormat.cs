namespace LorsaLor.Audio;

/// <summary>The one audio format everything in the desk agrees on.</summary>
public static class AudioFormat
{
    /// <summary>
    /// Every feed, effect and sink assumes this rate.
    /// </summary>
    public const int Rate = 48000;
    public const int Channels = 2;               // stereo
    /// <summary>
    /// 480 frames at 48000 Hz is 10 ms; a block holds 960 floats.
    /// </summary>
    public const int BlockFrames = 480;          // 10 ms
}
