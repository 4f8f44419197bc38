using System.Diagnostics;
using System.Globalization;
using LorsaLor.Audio;
using LorsaLor.Streamlabs;
using SynoNia.Core.Studio;

namespace LorsaLor;

/// <summary>--audio-test [seconds]: the desk for a few seconds — a beep, the default microphone with the
/// whole voice chain, and the whole PC's sound — mixed on the output clock into a sink that takes
/// everything. Prints each channel's loudest moment, the sound gaps and drops, and how many frames the
/// mixer wrote against what the clock asked for. Exit 1 when the mixer fell behind or lost the beep;
/// a microphone or a PC sound that cannot be opened is reported and left out.</summary>
public static class AudioTest
{
    public static int Run(int seconds)
    {
        var peaks = new Dictionary<string, double>();
        using var mixer = new Mixer();
        mixer.Meters += m => { lock (peaks) foreach (var (id, db) in m) if (!id.Contains(':')) peaks[id] = Math.Max(peaks.GetValueOrDefault(id, -100), db); };
        var channels = new List<MixerChannel> { new("beep", new BeepFeed(), -12, false, false) };
        void Open(string id, Func<IAudioFeed> feed, bool isMic)
        {
            try { channels.Add(new MixerChannel(id, feed(), 0, false, isMic, isMic ? AudioEffects.Default(AudioKind.Mic) : null)); }
            catch (Exception e) { Console.WriteLine($"audio-test: {id} not opened: {e.Message}"); }
        }
        Open("mic", () => new DeviceFeed(null), true);
        Open("pc", () => new ProcessLoopbackFeed(Environment.ProcessId, false, "the whole PC"), false);
        if (!Denoiser.Available) Console.WriteLine("audio-test: " + Denoiser.Why);
        mixer.SetChannels(channels);

        long gaps = AudioRing.AllGaps, drops = AudioRing.AllDrops;
        long start = Stopwatch.GetTimestamp();
        mixer.StartOutput(Stream.Null, start);
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        long written = mixer.Written;
        double due = Stopwatch.GetElapsedTime(start).TotalSeconds * AudioFormat.Rate;
        mixer.StopOutput();

        foreach (var ch in channels)
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"audio-test: {ch.Id,-5} {ch.Feed.Name}: loudest {peaks.GetValueOrDefault(ch.Id, -100):F1} dB"));
        // Up to two blocks may still be waiting for the clock to pass them.
        bool onTime = mixer.SinkError == null && Math.Abs(due - written) <= 3 * AudioFormat.BlockFrames;
        bool beep = peaks.GetValueOrDefault("beep", -100) > -30;
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"audio-test: {written} frames written of {due:F0} due, {AudioRing.AllGaps - gaps} gaps, {AudioRing.AllDrops - drops} drops{(mixer.SinkError is { } e ? ", sink failed: " + e.Message : "")} => {(onTime && beep ? "PASS" : "FAIL")}"));
        return onTime && beep ? 0 : 1;
    }
}
