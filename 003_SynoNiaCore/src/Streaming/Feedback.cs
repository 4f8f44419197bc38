using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace SynoNia.Core.Streaming;

/// <summary>
/// The checks a feedback message goes through before it is sent.
/// </summary>
public static class Feedback
{
    // The kinds a message can be about, with the name the form shows.
    public static readonly IReadOnlyList<(string Kind, string Name)> Kinds =
    [
        ("idea", "An idea or a wish"),
        ("problem", "Something does not work"),
        ("other", "Something else"),
    ];

    /// <summary>The longest message, in characters, that can be sent.</summary>
    public const int MaxLength = 4000;

    /// <summary>
    /// What would be refused before it is asked, in the form's own words,
    /// or null when it can be sent.
    /// </summary>
    public static string? Problem(string kind, string message, string email, bool signedIn)
    {
        // The kind must be one of the listed kinds exactly, case included.
        if (Kinds.All(k => k.Kind != kind)) return "Pick what it is about.";
        // Length limits apply to the trimmed text, so surrounding whitespace neither counts nor
        // fills an empty message.
        var m = (message ?? "").Trim();
        if (m.Length == 0) return "Write your message first.";
        if (m.Length > MaxLength)
            return $"That is {m.Length} characters; at most {MaxLength} fit.";
        // A signed-in sender needs no address; the email is then not checked at all.
        if (!signedIn)
        {
            var e = (email ?? "").Trim();
            if (e.Length == 0)
                return "Your email address, so an answer can reach you (you are not signed in).";
            // The system's own reading of an address is the test.
            bool ok = e.Length <= 254 && MailAddress.TryCreate(e, out var mail)
                && mail.Address == e && e.Contains('.', System.StringComparison.Ordinal);
            if (!ok) return "That does not look like an email address.";
        }
        return null;
    }
}
