namespace SynoNia.Core.Notifications;

/// <summary>Where a notice comes from. A Discord pop-up is Discord's own notice.</summary>
public enum NoticeSource
{
    Talkie,
    Discord,
}

/// <summary>What a notice is about: a message from someone, a call, plain information, or anything else (Generic).</summary>
public enum NoticeKind
{
    Generic,
    Info,
    Message,
    Call,
}

/// <summary>The ways a notice gets attention; a card is the in-app banner, a toast the desktop pop-up.</summary>
[Flags]
public enum NoticeWays
{
    None = 0,
    Card = 1,
    Toast = 2,
    Flash = 4,
}
