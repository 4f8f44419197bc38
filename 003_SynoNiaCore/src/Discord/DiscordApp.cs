namespace SynoNia.Core.Discord;

/// <summary>
/// The Discord application the app connects through.
/// </summary>
public static class DiscordApp
{
    /// <summary>The Discord application id.</summary>
    public const string ClientId = "";

    /// <summary>The redirect the Discord authorisation returns to.</summary>
    public const string Redirect = "https://vendor.example/app/discord-connected";

    /// <summary>Where the embedded Discord page starts when the user opens Discord.</summary>
    public const string AppUrl = "https://discord.com/app";
}
