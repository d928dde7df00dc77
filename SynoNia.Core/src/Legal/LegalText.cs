/*
 * Holds the app's legal terms as a few constants and an ordered list of sections, and renders that
 * list as an HTML fragment. Each section has a title, one or more lead paragraphs and an optional
 * list of bullet points. Owner, Contact and Updated are placed into several section strings by
 * interpolation, so changing one constant changes every sentence that uses it. ToHtml walks
 * Sections in their declared order and HTML-encodes every piece of text before appending it, so
 * the strings can hold quotes, ampersands or angle brackets without breaking the markup.
 */
using System.Net;
using System.Text;

namespace SynoNia.Core.Legal;

/// <summary>
/// The legal text of MELVITRA HQ, in one place.
/// </summary>
public static class LegalText
{
    /// <summary>
    /// Placed into the first section and into the closing line of the last section, so a new value
    /// appears in both without editing the sentences.
    /// </summary>
    public const string Owner = "ValnoVia Software";
    /// <summary>
    /// Used in three places: the first section, the privacy rights point and the closing line.
    /// </summary>
    public const string Contact = "contact@valnovia.example";
    /// <summary>
    /// Shown only in the closing line of the last section, and it is not changed when section text
    /// is edited.
    /// </summary>
    public const string Updated = "22 September 2026";

    /// <summary>
    /// The array order is the display order. The second array of each section holds its bullet
    /// points. Array.Empty marks a section with no bullets, and ToHtml then leaves out the list for
    /// it. Of the seven sections, only "Using", "Other services" and "Privacy" carry points.
    /// </summary>
    public static readonly IReadOnlyList<LegalSection> Sections = new[]
    {
        new LegalSection("Who makes MELVITRA HQ",
            new[]
            {
                $"MELVITRA HQ is made and owned by {Owner}, the Netherlands. It is free to use. Contact: {Contact}.",
                "MELVITRA HQ is made with a mix of personal coding and help from AI tools. Every version is checked and tested before it is released, but software can still contain mistakes.",
            },
            Array.Empty<string>()),
        new LegalSection("Using MELVITRA HQ",
            new[] { "By installing or using MELVITRA HQ you accept these terms. If you do not accept them, do not use MELVITRA HQ." },
            new[]
            {
                "MELVITRA HQ is free for personal use. You may not sell, rent or repackage it, remove its notices, or copy, decompile or change it, except where the law allows that.",
                "You are responsible for what you stream, say, send and upload with MELVITRA HQ (streams, TALKIE chats, pictures), for having the right to share it, and for following the rules of the platforms you use (such as Twitch, YouTube, Discord or Kick).",
                "ValnoVia Software may change, pause or stop MELVITRA HQ, its website and its services (accounts, TALKIE, the streaming site) at any time, and may block accounts that break these terms or the law.",
                "MELVITRA HQ updates itself. You can switch automatic updates off in Settings.",
            }),
        new LegalSection("No warranty",
            new[]
            {
                "MELVITRA HQ, its website and its services are provided \"as is\" and \"as available\", without any warranty, express or implied. There is no promise that they work without errors or interruptions, suit a particular purpose, or never affect your PC, your data or your accounts.",
                "Parts of MELVITRA HQ change how Windows runs things: pinning games to CPU cores, the Check-up fixes, the CPU temperature helper with AMD's driver, and driver or BIOS advice. You use them at your own risk. Keep backups of what matters to you.",
            },
            Array.Empty<string>()),
        new LegalSection("Liability",
            new[]
            {
                "As far as the law allows, ValnoVia Software is not liable for any damage or loss from using MELVITRA HQ, its website or its services, or from not being able to use them. This includes lost data, lost game progress, lost or blocked accounts on other platforms, hardware damage, an unstable system, and lost income or profit, whether direct or indirect.",
                "Nothing in these terms limits liability that cannot be limited under Dutch law, such as for intent or gross negligence, or your rights as a consumer that cannot be waived.",
            },
            Array.Empty<string>()),
        new LegalSection("Other services",
            new[] { "MELVITRA HQ connects you to services that ValnoVia Software does not own or control. Their own terms and privacy policies apply to what you do there. ValnoVia Software is not responsible for these services, for their availability, or for what they do with your data." },
            new[]
            {
                "Discord: the DISCORD tab opens Discord's own website (discord.com) inside MELVITRA HQ, the way a browser does. You sign in with Discord directly. ValnoVia Software never sees your Discord password, your messages or your data, and what Discord does with your data is Discord's choice, under Discord's terms and privacy policy. MELVITRA HQ can hide some parts of that page, change its colours on your screen, and press Discord's own keyboard shortcuts for you. Discord's rules may count any change to how its app looks or works as a violation: you use these options at your own risk, and ValnoVia Software is not responsible for anything Discord does with your account.",
                "Twitch, YouTube and servers you add yourself (such as Kick or Facebook): your sign-ins and stream keys are kept encrypted on your PC and are only sent to that service.",
                "Other parts made by others, each under its own licence: AMD's Ryzen Master Monitoring SDK and driver (the CPU temperature), FFmpeg (streaming, GPL, downloaded once from valnovia.example), RNNoise (noise suppression, BSD), Microsoft Edge WebView2, and game pictures from Steam and Epic Games.",
                "Names and trademarks belong to their owners. MELVITRA HQ is not made by, affiliated with or endorsed by Discord, Twitch, YouTube, AMD, NVIDIA, Microsoft, Valve or Epic Games.",
            }),
        new LegalSection("Privacy",
            new[] { "MELVITRA HQ has no telemetry, no analytics, no tracking and no advertising. It does not collect information about you or your PC." },
            new[]
            {
                "On your PC only: your settings, games list, studio scenes, logs and sign-ins (stream keys and sign-in tokens are encrypted by Windows for your user account). None of this is sent to ValnoVia Software.",
                "On ValnoVia Software's server, and only when you use these features: your MELVITRA HQ account (email address, username and a scrambled form of your password, never the password itself); your stream while you stream on hq.valnovia.example; and in TALKIE the messages, pictures, friends, servers and rooms you make there, kept so the service works.",
                "Feedback, only when you choose to send it (Settings, FEEDBACK): your message, your email address, your username if you are signed in, and the version of MELVITRA HQ. It is mailed to ValnoVia Software and kept to deal with it, at most two years.",
                "Like any website, valnovia.example and hq.valnovia.example see your IP address and the app's version when MELVITRA HQ checks for updates, downloads FFmpeg or connects. This is only used to deliver the service and keep it safe.",
                "Your data is never sold, never shared with others and never used for advertising. It is only handed over when the law requires it.",
                $"Your rights under the GDPR (AVG): you can ask to see, correct or delete your data, or to delete your account, by mailing {Contact}. You can also complain to the Dutch Data Protection Authority (Autoriteit Persoonsgegevens).",
            }),
        new LegalSection("Changes and law",
            new[]
            {
                "These terms can change. The newest version is always in the app (Settings, LEGAL) and at valnovia.example/legal. If you keep using MELVITRA HQ after a change, you accept the new version.",
                "Dutch law applies. Disputes go to the competent court in the Netherlands, unless the law gives you, as a consumer, the right to go to a court where you live.",
                $"Last updated {Updated}. {Owner} · {Contact}",
            },
            Array.Empty<string>()),
    };

    /// <summary>
    /// The same text as plain HTML (headings, paragraphs, bullet lists), escaped.
    /// </summary>
    public static string ToHtml()
    {
        // Builds a bare fragment with no html or body wrapper. Sections are indented two spaces,
        // headings and paragraphs four, and list items six, so the caller must supply the
        // surrounding page.
        var sb = new StringBuilder();
        // Sections is a static readonly list that is built once, so every call produces identical
        // output.
        foreach (var s in Sections)
        {
            // The title is encoded like all other text. For example, the No warranty paragraph's
            // quoted "as is" comes out as &quot;as is&quot;, so the quotes cannot end an attribute
            // or tag in the page that embeds this fragment.
            sb.Append("  <section>\n    <h2>").Append(WebUtility.HtmlEncode(s.Title)).Append("</h2>\n");
            // Each lead paragraph becomes its own p element in array order. An empty paragraph
            // array would give a section with a heading only.
            foreach (var p in s.Paragraphs)
                sb.Append("    <p>").Append(WebUtility.HtmlEncode(p)).Append("</p>\n");
            // Skips the ul element entirely when a section has no points, so no empty list is
            // rendered. Four of the seven sections take this path.
            if (s.Points.Count > 0)
            {
                // Opened only after the count check, so each ul written here always contains at
                // least one li.
                sb.Append("    <ul>\n");
                // Each bullet is encoded separately. Text such as "Settings, LEGAL" or a line with
                // a middle dot passes through WebUtility.HtmlEncode before it is appended.
                foreach (var b in s.Points)
                    sb.Append("      <li>").Append(WebUtility.HtmlEncode(b)).Append("</li>\n");
                sb.Append("    </ul>\n");
            }
            // Closes each section with a trailing newline, so concatenated sections stay one per
            // block in the output.
            sb.Append("  </section>\n");
        }
        // An empty Sections list would return an empty string, but the shown list always has seven
        // entries.
        return sb.ToString();
    }
}
