namespace SynoNia.Core.Notifications;

/// <summary>One notice: where it comes from, what kind it is, and what it says.</summary>
public sealed record Notice(NoticeSource Source, NoticeKind Kind, string Title, string Body);
