/*
 * Checks that StudioWire carries every kind of StudioMessage as one line and reads it back as the
 * same type, that bad lines decode to null, and that StudioJson.Deserialize moves an old mic gate
 * into the effects and clamps effect values into range. The round trip is checked by encoding the
 * decoded message again and comparing the two lines.
 */
using SynoNia.Core.Streaming;
using SynoNia.Core.Studio;

namespace SynoNia.Tests;

public class StudioWireTests
{
    [Fact]
    public void EveryMessageCrossesThePipeAsItself()
    {
        var track = new GpuEncodeTrack(1920, 1080, 60, 1, StreamCodec.H264, 6000, 6000, 12000, false, 2, 0, 5, 1, 0, 0, false, false, 2, @"\\.\pipe\t0");
        StudioMessage[] all =
        [
            new AppMessage(10, 11, 12),
            new LoadMessage(StudioDefaults.Create(1920, 1080, 60)),
            new SceneMessage("s1"),
            new ListCamerasMessage(),
            new GameMessage("game.exe", 42),
            new StageMessage(true),
            new PreviewMessage(1280, 720, 60),
            new OutputMessage(true, 1920, 1080, 60, "v", "a", new List<GpuEncodeTrack> { track }),
            new OverlayEventMessage(new ChatEvent("m1", "viewer", "#FF0000", ["moderator"], [new ChatPart("hi ", ""), new ChatPart("Kappa", "25")])),
            new ReadyMessage("preview", 1280, 720, true),
            new StatsMessage(60, 4.5, 100, 2, 1, 0, "game 2 ms"),
            new MetersMessage(new() { ["mic"] = -12.5 }),
            new SourceStateMessage("cam", "running", "", 1280, 720),
            new SourceEventMessage("cam", "ended"),
            new OutputReadyMessage("v", "a", false, "no NVENC"),
            new ErrorMessage("boom"),
            new CamerasMessage([new CameraInfo("c1", "Cam", [])]),
        ];
        // Every message type appears once, so a type the wire can't carry fails here.
        foreach (var m in all)
        {
            var line = StudioWire.Encode(m);
            // An encoded message must hold no newline, so that it stays a single line.
            Assert.DoesNotContain('\n', line);
            var back = StudioWire.Decode(line);
            Assert.NotNull(back);
            Assert.Equal(m.GetType(), back.GetType());
            // Comparing lines rather than objects also covers the list and dictionary fields,
            // which record equality would compare by reference.
            Assert.Equal(line, StudioWire.Encode(back));
        }
        // Records with only plain fields come back equal, not just alike.
        Assert.Equal(new GameMessage("game.exe", 42), StudioWire.Decode(StudioWire.Encode(new GameMessage("game.exe", 42))));
    }

    /// <summary>
    /// Empty text, text that isn't JSON, and JSON holding only a bare field must all decode to null
    /// rather than throw.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{\"sceneId\":\"s1\"}")]
    public void ABadLineIsNothing(string line) => Assert.Null(StudioWire.Decode(line));

    [Fact]
    public void AnOldMicGateIsKeptAndEffectsAreBroughtIntoRange()
    {
        // The mic has only a top-level gateDb and no effects, and the game source's effect values
        // lie outside their ranges.
        var json = """
            {"sources":[{"id":"a","kind":"text","name":"t"}],"scenes":[{"id":"s","name":"S","items":[]}],
             "audio":[{"id":"mic","kind":"mic","gateDb":-35},
                      {"id":"gamepc","kind":"gamePc","effects":{"gate":true,"gateDb":5,"compRatio":100,"limiterDb":3}}]}
            """;
        var c = StudioJson.Deserialize(json);
        var mic = c.Audio.Single(a => a.Id == "mic");
        // The old top-level gate of -35 dB moves into the effects, and the old field is cleared.
        Assert.Equal(-35, mic.Effects!.GateDb);
        Assert.True(mic.Effects.Denoise && mic.Effects.Gate && mic.Effects.Limiter);
        Assert.Null(mic.OldGateDb);
        var game = c.Audio.Single(a => a.Id == "gamepc").Effects!;
        // Out-of-range values are pulled back to their limits: gateDb 5 becomes -10, compRatio 100
        // becomes 20 and limiterDb 3 becomes 0.
        Assert.Equal(-10, game.GateDb);
        Assert.Equal(20, game.CompRatio);
        Assert.Equal(0, game.LimiterDb);
    }
}
