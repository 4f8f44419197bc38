/*
 * Holds the legal text as structured data and turns it into an HTML fragment. Sections is a fixed,
 * ordered list of titled sections, each with paragraphs and an optional bulleted list. Three
 * constants for the owner, the contact and the update stamp are spliced into several of those
 * strings. ToHtml walks Sections in order and emits one section element per entry, HTML-encoding
 * every title, paragraph and point so the data itself stays plain text. The result has no
 * surrounding document, so the caller has to place it inside a page of its own.
 */
using System.Net;

namespace SynoNia.Core.Legal;

// The terms and privacy policy, shown inside MELVITRA HQ.

public sealed record LegalSection(
    string Title,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<string> Points);

/// <summary>
/// Holds no state apart from the read-only Sections list, so every ToHtml call builds the same
/// string from the same data.
/// </summary>
public static class LegalText
{
    /// <summary>
    /// Spliced into several paragraphs and points below. Because it is a constant, editing it
    /// changes every sentence that names the owner at once.
    /// </summary>
    public const string Owner = "ValnoVia Software";
    /// <summary>
    /// Appears in the first section, in the GDPR rights point and in the closing line. It is
    /// encoded as text and never turned into a link, so it shows exactly as written.
    /// </summary>
    public const string Contact = "contact@studio-app.example";
    /// <summary>
    /// Used only in the closing line of the last section. It is free text and is never parsed as a
    /// date, so any format shows as written.
    /// </summary>
    public const string Updated = "11 October 2026";

    /// <summary>
    /// The sections as HTML sections with paragraphs and lists, for the drawn legal page.
    /// </summary>
    public static string ToHtml()
    {
        // One builder holds the whole fragment. Nothing is cached, so each call makes a full pass
        // over all sections.
        var html = new System.Text.StringBuilder();
        // Sections are emitted in list order, which is their reading order on the page. An empty
        // list would give an empty string.
        foreach (var section in Sections)
        {
            // The title is encoded, so characters such as < or & in it appear literally instead of
            // being read as markup.
            html.Append("  <section>\n    <h2>").Append(WebUtility.HtmlEncode(section.Title)).Append("</h2>\n");
            // Paragraphs always come before the list within a section. The Fonts section relies on
            // this: its last paragraph ends with a colon that introduces the licence points.
            foreach (var p in section.Paragraphs)
                html.Append("    <p>").Append(WebUtility.HtmlEncode(p)).Append("</p>\n");
            // A section built with an empty Points list, such as the warranty or liability
            // section, gets no ul element at all rather than an empty list.
            if (section.Points.Count > 0)
            {
                html.Append("    <ul>\n");
                // Each point becomes one li element, and any markup characters in it are encoded
                // the same way as in paragraphs.
                foreach (var p in section.Points)
                    html.Append("      <li>").Append(WebUtility.HtmlEncode(p)).Append("</li>\n");
                html.Append("    </ul>\n");
            }
            // Each section is closed before the next one opens, so sections never nest.
            html.Append("  </section>\n");
        }
        // The newlines and indentation only make the output easier to read; they do not change how
        // the fragment renders.
        return html.ToString();
    }

    /// <summary>
    /// Each entry is a title, then paragraphs, then points. An empty collection in either list slot
    /// just leaves that part out of ToHtml's output. The constants above are fixed at compile time,
    /// so the strings that use them are complete when this list is set up.
    /// </summary>
    public static readonly IReadOnlyList<LegalSection> Sections =
    [
        new(
            "Who makes MELVITRA HQ",
            [
                "MELVITRA HQ is made and owned by " + Owner + ", the Netherlands. It is free to use. Contact: " + Contact + ".",
                "MELVITRA HQ is made with a mix of personal coding and help from AI tools. Every version is checked and tested before it is released, but software can still contain mistakes.",
            ],
            []),
        new(
            "Using MELVITRA HQ",
            ["By installing or using MELVITRA HQ you accept these terms. If you do not accept them, do not use MELVITRA HQ."],
            [
                "MELVITRA HQ is free for personal use. You may not sell, rent or repackage it, remove its notices, or copy, decompile or change it, except where the law allows that.",
                "You are responsible for what you stream, say, send and upload with MELVITRA HQ (streams, TALKIE chats, pictures), for having the right to share it, and for following the rules of the platforms you use (such as Twitch, YouTube, Discord or Kick).",
                "ValnoVia Software may change, pause or stop MELVITRA HQ, its website and its services (accounts, TALKIE, the streaming site) at any time, and may block accounts that break these terms or the law.",
                "MELVITRA HQ updates itself. You can switch automatic updates off in Settings.",
            ]),
        new(
            "No warranty",
            [
                "MELVITRA HQ, its website and its services are provided \"as is\" and \"as available\", without any warranty, express or implied. There is no promise that they work without errors or interruptions, suit a particular purpose, or never affect your PC, your data or your accounts.",
                "Parts of MELVITRA HQ change how Windows runs things: pinning games to CPU cores, the Check-up fixes, the CPU temperature helper with AMD's driver, and driver or BIOS advice. You use them at your own risk. Keep backups of what matters to you.",
            ],
            []),
        new(
            "Liability",
            [
                "As far as the law allows, " + Owner + " is not liable for any damage or loss from using MELVITRA HQ, its website or its services, or from not being able to use them. This includes lost data, lost game progress, lost or blocked accounts on other platforms, hardware damage, an unstable system, and lost income or profit, whether direct or indirect.",
                "Nothing in these terms limits liability that cannot be limited under Dutch law, such as for intent or gross negligence, or your rights as a consumer that cannot be waived.",
            ],
            []),
        new(
            "Other services",
            [
                "MELVITRA HQ connects you to services that " + Owner + " does not own or control. Their own terms and privacy policies apply to what you do there. " + Owner + " is not responsible for these services, for their availability, or for what they do with your data.",
            ],
            [
                "Discord: the DISCORD tab opens Discord's own website (discord.com) inside MELVITRA HQ, the way a browser does. You sign in with Discord directly. " + Owner + " never sees your Discord password, your messages or your data, and what Discord does with your data is Discord's choice, under Discord's terms and privacy policy. MELVITRA HQ can hide some parts of that page, change its colours on your screen, and press Discord's own keyboard shortcuts for you. Discord's rules may count any change to how its app looks or works as a violation: you use these options at your own risk, and " + Owner + " is not responsible for anything Discord does with your account.",
                "Twitch, YouTube and servers you add yourself (such as Kick or Facebook): your sign-ins and stream keys are kept encrypted on your PC and are only sent to that service.",
                "Other parts made by others, each under its own licence: AMD's Ryzen Master Monitoring SDK and driver (the CPU temperature), FFmpeg (streaming, GPL, downloaded once from studio-app.example), RNNoise (noise suppression, BSD), Intel PresentMon (the FPS overlay's frame numbers, MIT), the HVD Poster fonts (see Fonts), Microsoft Edge WebView2, and game pictures from Steam and Epic Games.",
                "Names and trademarks belong to their owners. MELVITRA HQ is not made by, affiliated with or endorsed by Discord, Twitch, YouTube, AMD, NVIDIA, Microsoft, Valve or Epic Games.",
            ]),
        new(
            "Fonts",
            [
                "The animated backgrounds of the Stream studio use the typefaces HVD Poster and HVD Poster Clean. This typeface is Copyright 2008 Hannes von Döhren (HVD Fonts, www.hvdfonts.com). It comes with MELVITRA HQ unchanged, under its own licence:",
            ],
            [
                "This typeface may not be modified in any way.",
                "Neither the Font Software nor any of its individual components, in Original or Modified Versions, may be sold by itself. Original or Modified Versions of the Font Software may be bundled, redistributed and/or sold with any software, provided that each copy contains the above copyright notice and this license.",
                "HVD Fonts is not liable for any damage resulting from the use of this typeface.",
                "This typeface is free for personal use.",
                "For commercial use please contact us: hi@hvdfonts.com",
            ]),
        new(
            "Privacy",
            ["MELVITRA HQ has no telemetry, no analytics, no tracking and no advertising. It does not collect information about you or your PC."],
            [
                "On your PC only: your settings, games list, studio scenes, logs and sign-ins (stream keys and sign-in tokens are encrypted by Windows for your user account). None of this is sent to " + Owner + ".",
                "On " + Owner + "'s server, and only when you use these features: your MELVITRA HQ account (email address, username and a scrambled form of your password, never the password itself); your stream while you stream on hq.studio-app.example; and in TALKIE the messages, pictures, friends, servers and rooms you make there, kept so the service works.",
                "Feedback, only when you choose to send it (Settings, FEEDBACK): your message, your email address, your username if you are signed in, and the version of MELVITRA HQ. It is mailed to " + Owner + " and kept to deal with it, at most two years.",
                "Like any website, studio-app.example and hq.studio-app.example see your IP address and the app's version when MELVITRA HQ checks for updates, downloads FFmpeg or connects. This is only used to deliver the service and keep it safe.",
                "Your data is never sold, never shared with others and never used for advertising. It is only handed over when the law requires it.",
                "Your rights under the GDPR (AVG): you can ask to see, correct or delete your data, or to delete your account, by mailing " + Contact + ". You can also complain to the Dutch Data Protection Authority (Autoriteit Persoonsgegevens).",
            ]),
        new(
            "Changes and law",
            [
                "These terms can change. The newest version is always in the app (Settings, LEGAL) and at studio-app.example/legal. If you keep using MELVITRA HQ after a change, you accept the new version.",
                "Dutch law applies. Disputes go to the competent court in the Netherlands, unless the law gives you, as a consumer, the right to go to a court where you live.",
                $"Last updated {Updated}. {Owner} · {Contact}",
            ],
            []),
    ];
}
