using System.Text;
using LorsaLor.Audio;

namespace LorsaLor;

// Runs the denoiser over seeded white noise and reports how far it brings the level down
// and how long a 10 ms block takes. When Windows has a voice, a spoken sentence is mixed
// over the same noise to measure what happens to speech and to the noise between words,
// and the delay the filter adds. When Windows has no voice, the speech part is skipped
// rather than failed. Finally the bypass path, with the mix at zero, has to return the
// input unchanged apart from the delay.
public static class DenoiseTest {
    private const int Rate = 48000, Ch = 2, N = 480;

    public static int Run() {
        if (!Denoiser.Available) {
            Console.Error.WriteLine("denoise-test: " + Denoiser.Why);
            return 1;
        }
        var rnd = new Random(7);
        // Four seconds at 48 kHz is 192000 frames, so the block loop runs 400 times.
        int seconds = 4, n = Rate * seconds;
        var noise = new float[n * Ch];
        for (int i = 0; i < n; i++) {
            // Mono white noise copied to both channels, uniform in ±0.0548, which puts its RMS
            // near 0.0316, about -30 dB.
            float v = (float)((rnd.NextDouble() * 2 - 1) * 0.0548);
            noise[i * Ch] = v;
            noise[i * Ch + 1] = v;
        }
        // The filter works in place, so the untouched noise stays as the reference for the level
        // comparison.
        var io = (float[])noise.Clone();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using (var d = new Denoiser(Ch)) Blocks(io, s => d.Process(s, 1));
        // Average time per 10 ms block: total time over 400 blocks.
        double ms = sw.Elapsed.TotalMilliseconds / (n / N);
        // Measured over the last two seconds only, so the filter has settled and its delay doesn't
        // matter.
        double cleared = Db(Rms(noise, 96000)) - Db(Rms(io, 96000));

        // Speech over the same noise: how much the spoken parts lose and how much the
        // noise between words is lowered, both against the unfiltered mix, measured at
        // the lag the filter delays its output by.
        double over = 0, outsideIt = 0;
        // Stays at 960 when there is no speech, so the report still prints the expected delay.
        int lag = 960;
        float[] speech = Speech(Rate * seconds);
        if (speech == null) {
            Console.WriteLine("denoise-test: no Windows voice to speak with, speech part skipped");
        } else {
            var both = new float[n * Ch];
            // The mix's left channel uses the left noise sample; both channels hold the same
            // value.
            for (int i = 0; i < n; i++) both[i * Ch] = both[i * Ch + 1] = speech[i] + noise[i * Ch];
            var spoken = (float[])both.Clone();
            using (var d = new Denoiser(Ch)) Blocks(spoken, s => d.Process(s, 1));
            var word = new float[n * Ch];
            for (int i = 0; i < n; i++) word[i * Ch] = word[i * Ch + 1] = speech[i];
            // The search starts one second in and reaches 1160 frames, leaving room around the
            // expected 960.
            lag = BestLag(word, spoken, 24000, 1160);
            var (speechOver, speechOut) = Split(speech, spoken, lag);
            // The unfiltered mix is read at lag zero because nothing has delayed it.
            var (wet, unfiltered) = Split(speech, both, 0);
            over = speechOver - wet;
            outsideIt = speechOut - unfiltered;
        }

        // With the mix at zero the output has to be the input, delayed by 1920 samples
        // and otherwise bit for bit the same.
        var dry = (float[])noise.Clone();
        using (var d = new Denoiser(Ch)) Blocks(dry, s => d.Process(s, 0));
        bool clean = true;
        // Skips the first 1920 interleaved values, which are 960 stereo frames of delay; the loop
        // ends at the first mismatch.
        for (int i = 1920; i < dry.Length && clean; i++) clean = dry[i] == noise[i - 1920];

        Console.WriteLine($"denoise-test: noise {cleared:0.0} dB down; speech {over:+0.0;-0.0} dB, noise between words {outsideIt:+0.0;-0.0} dB; delay {lag} samples (expected {N * 2}); dry path exact: {clean}; {ms:0.000} ms per 10 ms");
        // The speech limits only apply when a voice was found; the lag may be up to 8 frames off
        // the expected 960.
        bool ok = cleared >= 15 && clean && ms < 2 && (speech == null || (over > -6 && outsideIt < -10 && Math.Abs(lag - N * 2) <= 8));
        if (!ok) Console.Error.WriteLine("denoise-test: FAILED");
        return ok ? 0 : 1;
    }

    // A sentence spoken by a Windows SAPI voice into a temporary 48 kHz 16-bit mono file,
    // read back, scaled to a fixed level and repeated to the requested length. Null when
    // there is no voice or the file is not in that format.
    private static float[] Speech(int frames) {
        string wav = Path.Combine(Path.GetTempPath(), $"melvitra-denoise-{Environment.ProcessId}.wav");
        try {
            Type voice = Type.GetTypeFromProgID("SAPI.SpVoice"), stream = Type.GetTypeFromProgID("SAPI.SpFileStream");
            if (voice == null || stream == null) return null;
            dynamic v = Activator.CreateInstance(voice), s = Activator.CreateInstance(stream);
            dynamic format = s.Format;
            // 38 is the SAPI format code for this rate and layout; the header is still checked
            // below because the voice may ignore it.
            format.Type = 38;  // 48 kHz 16-bit mono
            s.Format = format;
            s.Open(wav, 3, false);
            v.AudioOutputStream = s;
            v.Speak("The quick brown fox jumps over the lazy dog. Streaming with a clean microphone sounds much better.", 0);
            s.Close();
            var b = File.ReadAllBytes(wav);
            int at = 12, sampleRate = 0, bits = 0, channels = 0;
            // Walks the RIFF chunks from just after the 12-byte header up to "data", reading rate,
            // channels and bit depth from "fmt ".
            while (at + 8 <= b.Length && Encoding.ASCII.GetString(b, at, 4) != "data") {
                if (Encoding.ASCII.GetString(b, at, 4) == "fmt ") {
                    channels = BitConverter.ToInt16(b, at + 10);
                    sampleRate = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToInt16(b, at + 22);
                }
                // Chunk headers are 8 bytes; a bad size can move this position outside the file,
                // so the whole read sits in the catch.
                at += 8 + BitConverter.ToInt32(b, at + 4);
            }
            if (at + 8 > b.Length) return null;
            if (sampleRate != Rate || channels != 1 || bits != 16) {
                Console.WriteLine($"denoise-test: Windows voice gave {sampleRate} Hz, {channels} ch, {bits} bit; speech part skipped");
                return null;
            }
            // Clamped to the bytes actually present, in case the data size in the header is larger
            // than the file.
            int count = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8) / 2;
            // Under a second of speech is treated as no speech.
            if (count < Rate) return null;
            var raw = new float[count];
            for (int i = 0; i < count; i++) raw[i] = BitConverter.ToInt16(b, at + 8 + 2 * i) / 32768f;
            double level = Math.Sqrt(raw.Average(x => (double)x * x));
            var mic = new float[frames];
            for (int i = 0; i < frames; i++)
                mic[i] = (float)(raw[i % count] * 0.1 / Math.Max(1e-6, level)); // it is said over the noise, so it has to arrive above it
            return mic;
        } catch (Exception ex) {
            Console.WriteLine("denoise-test: Windows voice failed: " + ex.Message); return null;
        } finally {
            try { File.Delete(wav); } catch { }
        }
    }

    // The output level, in dB, over the blocks where the speech is loud and over those
    // where it is silent, with the output read at the given lag behind the speech.
    private static (double over, double outside) Split(float[] speech, float[] output, int lag) {
        double overs = 0, outs = 0; int nOn = 0, nOff = 0;
        // Starts one second in and steps by whole blocks; only the left channel is read.
        for (long i = 24000; i + N + lag <= speech.Length; i += N) {
            double s1 = 0, s2 = 0;
            for (long k = i; k < i + N; k++) { s1 += (double)speech[k] * speech[k]; s2 += (double)output[(k + lag) * Ch] * output[(k + lag) * Ch]; }
            double level = Db(Math.Sqrt(s1 / N));
            // Blocks between -60 and -30 dB go to neither group; an empty group gives the floor of
            // -180 dB.
            if (level > -30) { overs += s2; nOn++; } else if (level < -60) { outs += s2; nOff++; }
        }
        return (Db(Math.Sqrt(overs / Math.Max(1, nOn) / N)), Db(Math.Sqrt(outs / Math.Max(1, nOff) / N)));
    }

    private static void Blocks(float[] s, Action<Span<float>> process) {
        // Whole 10 ms blocks of interleaved stereo, in place; a trailing partial block is left as it is.
        for (int i = 0; i + N * Ch <= s.Length; i += N * Ch) process(s.AsSpan(i, N * Ch));
    }

    private static double Rms(float[] s, int frames) {
        double e = 0; int n = s.Length / Ch;
        // Left channel of the last `frames` frames; the caller must pass no more frames than the
        // buffer holds.
        for (int i = n - frames; i < n; i++) e += (double)s[i * Ch] * s[i * Ch];
        return Math.Sqrt(e / frames);
    }

    /// <summary>
    /// The 1e-9 floor keeps silence at -180 dB, not negative infinity.
    /// </summary>
    private static double Db(double v) => 20 * Math.Log10(Math.Max(1e-9, v));

    // The lag, up to maxLag frames, at which the output best correlates with the input,
    // counted from frame `from` on.
    private static int BestLag(float[] input, float[] output, int from, int maxLag) {
        int end = input.Length / Ch;
        int best = 0; double bestScore = double.MinValue;
        for (int lag = 0; lag <= maxLag; lag++) {
            double c = 0, e = 0;
            // `from` has to be at least maxLag, or i - lag goes below zero.
            for (int i = from; i < end; i++) {
                double a = input[(i - lag) * Ch], b = output[i * Ch];
                c += a * b; e += b * b;
            }
            // Dividing by the output energy only scales every lag equally, so the largest raw
            // correlation wins.
            double score = c / Math.Sqrt(e + 1e-12);
            if (score > bestScore) { bestScore = score; best = lag; }
        }
        return best;
    }
}
