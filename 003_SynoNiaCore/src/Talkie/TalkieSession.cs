namespace SynoNia.Core.Talkie;

/// <summary>A signed-in Talkie session: the token the page uses, when it ends, and who it is.</summary>
public sealed record TalkieSession(string Token, DateTimeOffset ExpiresAt, TalkieUser User);

/// <summary>The signed-in person.</summary>
public sealed record TalkieUser(int Id, string Username, string DisplayName);
