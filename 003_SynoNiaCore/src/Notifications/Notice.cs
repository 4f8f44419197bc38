namespace SynoNia.Core.Notifications;

// One notice to put on the screen: where it comes from, its kind, a title and a body.

/// <summary>
/// A notice only carries what to show; whether and how it is shown is left to Attention.Decide.
/// </summary>
public sealed record Notice(
    NoticeSource Source,
    NoticeKind Kind,
    string Title,
    string Body);
