namespace SynoNia.Core.Streaming;

/// <summary>Advice given when a stream fails: a hardware encoder that never opened is explained.</summary>
public static class StreamAdvice
{
    /// <summary>Any hardware encoder's never-opened failure: the native clients explain instead of going quiet.</summary>
    public static bool IsEncoderOpenFailure(string stderrLine) =>
        stderrLine.Contains("Error while opening encoder", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>A GPU encoder that never opened says so and points to the CPU encoder instead of leaving the error alone.</summary>
    public static string? OnFailure(StreamEncoder encoder, bool wentLive, bool encoderNeverOpened, string? error)
    {
        // The error passes through unchanged for the CPU encoder, after going live, or when the
        // encoder did open; null stays null.
        if (error is null || wentLive || !encoderNeverOpened || encoder == StreamEncoder.X264) return error;
        // Every non-AMF hardware encoder is named NVIDIA here.
        var who = encoder == StreamEncoder.Amf ? "AMD" : "NVIDIA";
        return $"{error.TrimEnd()} The {who} encoder did not start on this PC. Pick \"CPU · x264\" under Encoder to stream anyway; it works with any graphics card.";
    }
}
