namespace SynoNia.Core.Streaming;

/// <summary>
/// The codes of an OAuth device-code login: the code the user enters,
/// where to enter it, and how long and how often to poll.
/// </summary>
public sealed record TwitchDeviceCode(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    int ExpiresIn,
    int Interval);
