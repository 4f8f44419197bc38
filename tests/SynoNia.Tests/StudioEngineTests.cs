/*
 * Exercises the studio engine's audio and output pieces: the effect chain on generated tones, the
 * mixer on constant feeds, alert and chat overlay messages, and letterbox sizing. It also covers
 * the audio ring feed's counters, a pipe that holds writes until a reader connects, and the
 * program's exit codes. The helpers make interleaved stereo tones, run them through a chain block
 * by block, and read the mixer's output back as floats.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using LorsaLor;
using LorsaLor.Audio;
using LorsaLor.Web;
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;

namespace SynoNia.Tests;

public class StudioEngineTests
{
    private const int Block = AudioFormat.BlockFrames * AudioFormat.Channels;

    /// <summary>
    /// Because of i / 2, both samples of a stereo frame get the same value, so left and right carry
    /// the same tone.
    /// </summary>
    private static float[] Sine(double hz, float level, int blocks) =>
        Enumerable.Range(0, Block * blocks).Select(i => level * MathF.Sin((float)(2 * Math.PI * hz * (i / 2) / AudioFormat.Rate))).ToArray();

    // The chain works block by block, in place, as the mixer drives it.
    private static float[] Run(AudioEffects fx, float[] sound, out double reduction)
    {
        using var chain = new EffectChain(isMic: true) { Settings = fx };
        // The input is cloned so the caller can still compare against the untouched sound.
        var output = (float[])sound.Clone();
        for (int i = 0; i < output.Length; i += Block) chain.Process(output.AsSpan(i, Block));
        reduction = chain.ReductionDb;
        return output;
    }

    /// <summary>
    /// The peak of the final block, taken after the effects have had time to settle.
    /// </summary>
    private static float LastPeak(float[] s) => s[^Block..].Max(MathF.Abs);

    [Theory]
    [InlineData("gate")]
    [InlineData("eq")]
    [InlineData("compressor")]
    [InlineData("limiter")]
    public void TheEffectChainLeavesTheSoundAloneWhenOffAndAppliesEachEffectWhenOn(string effect)
    {
        var (on, sound) = effect switch
        {
            // A -40 dB hum under a -20 dB gate closes within a few blocks.
            "gate" => (new AudioEffects { Gate = true, GateDb = -20, GateHoldMs = 0, GateReleaseMs = 1 }, Sine(440, 0.01f, 10)),
            // 50 Hz under a 300 Hz low cut.
            "eq" => (new AudioEffects { Eq = true, LowCutHz = 300 }, Sine(50, 0.5f, 30)),
            // -6 dB over a -30 dB threshold at 4:1 comes down 18 dB.
            "compressor" => (new AudioEffects { Compressor = true, CompThresholdDb = -30, CompRatio = 4, CompAttackMs = 1, CompMakeupDb = 0 }, Sine(440, 0.5f, 30)),
            _ => (new AudioEffects { Limiter = true, LimiterDb = -6 }, Sine(440, 0.9f, 10)),
        };
        // With every effect off, the output must equal the input exactly and report no reduction.
        Assert.Equal(sound, Run(AudioEffects.Off(), sound, out var offReduction));
        Assert.Equal(0, offReduction);

        var done = Run(on, sound, out var reduction);
        switch (effect)
        {
            // The gate must bring the last block under 0.001, about -60 dB. The compressor sees 24
            // dB over at 4:1, which leaves 6 dB, so about 18 dB of reduction; 0.5 lowered by 18 dB
            // is about 0.063. The limiter's -6 dB is a gain near 0.501, which the 0.9 tone must
            // not pass on any sample.
            case "gate": Assert.True(LastPeak(done) < 0.001f); break;
            case "eq": Assert.True(LastPeak(done) < 0.1f); break;
            case "compressor": Assert.InRange(reduction, 15, 19); Assert.True(LastPeak(done) < 0.08f); break;
            default: Assert.True(done.Max(MathF.Abs) <= 0.502f); break;
        }
    }

    private sealed class Level(float value) : IAudioFeed
    {
        public string Name => "level";
        /// <summary>
        /// Every sample is filled with the same value whatever the position, so the mix is easy to
        /// predict.
        /// </summary>
        public void Read(Span<float> stereo, long position) => stereo.Fill(value);
        public void Dispose() { }
    }

    private static float[] Mix(params MixerChannel[] channels)
    {
        var sink = new MemoryStream();
        using (var mixer = new Mixer())
        {
            mixer.SetChannels(channels);
            // Output runs for about 150 ms before it is stopped, so the sink holds however many
            // blocks were written in that time.
            mixer.StartOutput(sink, System.Diagnostics.Stopwatch.GetTimestamp());
            Thread.Sleep(150);
            mixer.StopOutput();
        }
        return MemoryMarshal.Cast<byte, float>(sink.ToArray()).ToArray();
    }

    [Fact]
    public void TheMixerAddsChannelsAtTheirVolumeLeavesMutedOnesOutAndLimitsTheSum()
    {
        // b is flagged muted and left out. c at -6.0206 dB has gain 0.5, so each sample is 0.3 +
        // 0.15 = 0.45.
        var mixed = Mix(new("a", new Level(0.3f), 0, false, false), new("b", new Level(0.3f), 0, true, false),
            new("c", new Level(0.3f), -6.0206, false, false));
        Assert.NotEmpty(mixed);
        Assert.All(mixed, s => Assert.Equal(0.45f, s, 0.001f));

        var loud = Mix(new("a", new Level(0.6f), 0, false, false), new("b", new Level(0.6f), 0, false, false));
        Assert.NotEmpty(loud);
        // Two 0.6 feeds sum to 1.2, which the limiter must keep at or under its ceiling while
        // staying above 0.85.
        Assert.All(loud, s => Assert.InRange(s, 0.85f, (float)MixMath.DbToGain(Limiter.CeilingDb) + 1e-6f));
    }

    [Fact]
    public void AnAlertAndAChatMessageReachTheirPagesAsTheyAreMeantToRead()
    {
        // A cheer of 100 bits becomes the alert's JSON item with its kind and text.
        var alert = new AlertMaker().Make(new CheerEvent("Gu", 100, "gg"), AlertSettings.Default(), DateTime.UtcNow);
        using var a = JsonDocument.Parse(OverlayMessages.Alert(alert!));
        Assert.Equal("alert", a.RootElement.GetProperty("kind").GetString());
        Assert.Equal("cheer", a.RootElement.GetProperty("item").GetProperty("kind").GetString());
        Assert.Equal("Gu cheered 100 bits!", a.RootElement.GetProperty("item").GetProperty("text").GetString());

        var chat = new ChatEvent("m1", "Ada", "#FF0000", [], [new ChatPart("hello", "")]);
        var source = new StudioSource { Settings = { ["chat"] = "{\"fontSize\":200,\"maxLines\":0}" } };
        var settings = ChatSettings.From(source);
        Assert.False(ChatSettings.Shows(chat, settings));
        Assert.Contains("\"fontSize\":96", OverlayMessages.ChatSettings(settings));
        Assert.True(ChatSettings.Shows(chat, ChatSettings.From(new StudioSource { Settings = { ["chat"] = "not json" } })));
        Assert.False(ChatSettings.Shows(chat with { Parts = [new ChatPart("  ", "")] }, ChatSettings.From(new StudioSource())));
        using var c = JsonDocument.Parse(OverlayMessages.Chat(chat));
        Assert.Equal("chat", c.RootElement.GetProperty("kind").GetString());
        Assert.Equal("hello", c.RootElement.GetProperty("item").GetProperty("parts")[0].GetProperty("text").GetString());
    }

    [Fact]
    public void TheLetterboxCentresTheCanvasOnEvenPixels()
    {
        // 3440x1440 scaled to 1920 wide is 803.7 high, rounded to the even 804; (1080 - 804) / 2 =
        // 138 from the top.
        Assert.Equal((0, 138, 1920, 804), StreamSizes.Letterbox(3440, 1440, 1920, 1080));
        Assert.Equal(0, Program.Main(["--letterbox-test"]));
    }

    [Fact]
    public void ARingFeedHandsOutWhatArrivedCountsAGapAndADrop()
    {
        using var feed = new SourceAudioFeed();
        var sound = Sine(440, 0.5f, 1);
        // The counters are static on AudioRing, so the checks compare against their values taken
        // before the test starts.
        long gaps = AudioRing.AllGaps, drops = AudioRing.AllDrops;
        feed.Write(sound, AudioFormat.Rate, AudioFormat.Channels);
        var read = new float[Block * 2];
        feed.Read(read, 0);
        // One block is written and two are asked for: the second half is filled with silence and
        // counts as one gap.
        Assert.Equal(sound, read[..Block]);
        Assert.All(read[Block..], s => Assert.Equal(0f, s));
        Assert.Equal(gaps + 1, AudioRing.AllGaps);
        // An empty ring is a feed with nothing to say, not a gap.
        feed.Read(read, 0);
        Assert.Equal(gaps + 1, AudioRing.AllGaps);

        // Three seconds into a two-second ring: the oldest second goes.
        var ramp = Enumerable.Range(0, AudioFormat.Rate * 2 * 3).Select(i => (float)i).ToArray();
        feed.Write(ramp, AudioFormat.Rate, AudioFormat.Channels);
        Assert.Equal(drops + 1, AudioRing.AllDrops);
        // Only two seconds of stereo stay, and the first sample read is the ramp's value at the
        // start of its second second, Rate * 2.
        Assert.Equal(AudioFormat.Rate * 2 * 2, feed.Available);
        feed.Read(read, 0);
        Assert.Equal(AudioFormat.Rate * 2, read[0]);
    }

    [Fact]
    public void ALatePipeKeepsWhatWasWrittenBeforeTheReaderCame()
    {
        string name = "studio-engine-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var late = new LatePipe(server);
        // These bytes are written before any client connects, and they must still arrive first.
        late.Write([1, 2, 3]);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.In);
        client.Connect(5000);
        late.Write([4]);
        var got = new byte[4];
        // A pipe read may return fewer bytes than asked for, so the loop reads until all four are
        // in.
        for (int n = 0; n < 4;) n += client.Read(got, n, 4 - n);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, got);
    }

    [Fact]
    public void TheProgramPrintsUsageWithExit2AndExitsOneOnABadArgumentOrWithoutTheDenoiser()
    {
        // No arguments prints usage and returns 2; a camera probe given "three" returns 1.
        Assert.Equal(2, Program.Main([]));
        Assert.Equal(1, Program.Main(["--camera-probe", "three"]));
        // The denoiser check runs only where the denoiser cannot load; it must then give a reason,
        // and its test mode must return 1.
        if (!Denoiser.Available)
        {
            Assert.NotEmpty(Denoiser.Why);
            Assert.Equal(1, Program.Main(["--denoise-test"]));
        }
    }
}
