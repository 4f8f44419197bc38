namespace SynoNia.Core.Notifications;

/// <summary>What the notice means.</summary>
public enum NoticeKind { DirectMessage, Request, Invitation, Mention, TalkieRoom, Activity, ChannelMessage }

/// <summary>Where the notice came from.</summary>
public enum NoticeSource { Talkie, Discord }
