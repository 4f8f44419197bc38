namespace SynoNia.Core.Notifications;

/// <summary>What the notice means.</summary>
public enum NoticeKind { DirectMessage, Request, Invitation, Mention }

/// <summary>Where the notice came from.</summary>
public enum NoticeSource { Talkie, Discord }

/// <summary>How a notice surfaces — any combination.</summary>
[Flags]
public enum NoticeWays { None = 0, Card = 1, WindowsPopup = 2, Flash = 4 }
