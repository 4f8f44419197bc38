/*
 * Starts the engine with an FFmpeg path that does not exist, then checks that the logged command
 * line still reflects the settings and that the engine ends Failed and not busy.
 */
using SynoNia.Core.Streaming;
using SynoNia.Streaming;

namespace SynoNia.Tests;

public class StreamEngineTests
{
    [Fact]
    public void TheEngineRunsTheFileCommandAndFailsCleanlyWhenThereIsNoFfmpeg()
    {
        var log = new List<string>();
        using var engine = new StreamEngine();
        engine.Log += log.Add;
        var file = Path.Combine(Path.GetTempPath(), "synonia-engine-test.mkv");
        var screen = new CaptureSource { Label = "Screen 2", Width = 1920, Height = 1080, OutputIndex = 1 };

        engine.Start(Path.Combine(Path.GetTempPath(), "no-such-ffmpeg"), new StreamSettings { Audio = false },
            screen, new IngestTarget(IngestProtocol.File, file, ""), 0);

        // Exactly one log line holds the command; screen output 1, no audio and a Matroska file
        // target all show in it.
        var command = Assert.Single(log, l => l.StartsWith("ffmpeg ", StringComparison.Ordinal));
        Assert.Contains("-i ddagrab=output_idx=1:", command);
        Assert.EndsWith("-an -y -f matroska " + file, command);
        Assert.Equal(StreamState.Failed, engine.State);
        Assert.StartsWith("FFmpeg could not be started", engine.Error);
        Assert.False(engine.IsBusy);
    }
}
