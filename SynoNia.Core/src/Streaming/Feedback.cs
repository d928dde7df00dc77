using System.Net.Mail;

namespace SynoNia.Core.Streaming;

/// <summary>Bug reports and wishes sent to the site.</summary>
public static class Feedback
{
    /// <summary>The site takes at most this many characters.</summary>
    public const int MaxLength = 4000;

    /// <summary>What a message can be about, as (id, label).</summary>
    public static IReadOnlyList<(string, string)> Kinds { get; } =
    [
        ("bug", "Something does not work"),
        ("idea", "An idea or a wish"),
        ("other", "Something else"),
    ];

    /// <summary>Why the message cannot go yet, or null when it can.</summary>
    public static string? Problem(string kind, string message, string email, bool fromAccount)
    {
        if (!Kinds.Any(k => k.Item1 == kind)) return "Pick what your message is about.";
        var text = message.Trim();
        if (text.Length < 10) return "Write a few words more, so we know what you mean.";
        if (text.Length > MaxLength) return $"At most {MaxLength} characters, please.";
        if (!fromAccount && !MailAddress.TryCreate(email.Trim(), out _))
            return "Fill in your email address, so the answer can reach you.";
        return null;
    }
}
