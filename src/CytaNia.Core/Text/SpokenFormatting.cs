using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CytaNia.Core.Text;

/// <summary>
/// Collapses spoken URLs and e-mail addresses ("example dot com", "www example.com",
/// "someone at example.com") into their natural written forms.
/// A spoken "dot" is only joined when the right side is already dotted or a known
/// top-level domain.
/// </summary>
public static partial class SpokenFormatting
{
    private static readonly HashSet<string> Tlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "com", "net", "org", "io", "ai", "co", "ca", "de", "fr", "es", "it", "nl",
        "uk", "us", "app", "dev", "info", "biz", "me", "tv", "gov", "edu", "xyz",
        "online", "site", "store", "tech", "cloud",
    };

    /// <summary>
    /// RightToLeft finds the rightmost "dot" first, so chains fold from the domain end: "mail dot
    /// example dot com" becomes "mail dot example.com", then "mail.example.com".
    /// </summary>
    [GeneratedRegex(@"(?<left>[\w][\w-]*(?:\.[\w-]+)*)[ ]+dot[ ]+(?<right>[\w-]+(?:\.[\w-]+)*)", RegexOptions.IgnoreCase | RegexOptions.RightToLeft)]
    private static partial Regex SpokenDot();

    [GeneratedRegex(@"\bwww[.,]?[ ]+(?<rest>[\w-]+\.[a-zA-Z]{2,7})\b", RegexOptions.IgnoreCase)]
    private static partial Regex WwwSpace();

    [GeneratedRegex(@"\b(?<user>[\w.+-]+)[ ]+at[ ]+(?<host>[\w-]+\.(?:com|net|org|io|ai|co|ca|de|me|edu|gov))\b", RegexOptions.IgnoreCase)]
    private static partial Regex EmailAt();

    public static string Apply(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // Join spoken dots one at a time, re-scanning after each join.
        text = JoinSpokenDots(text);
        text = WwwSpace()
            .Replace(text, m => "www." + m.Groups["rest"].Value);
        text = EmailAt()
            .Replace(text, m => m.Groups["user"].Value.ToLowerInvariant() + "@" + m.Groups["host"].Value.ToLowerInvariant());
        return text;
    }

    /// <summary>
    /// "example dot com" → "example.com"; chains such as "mail dot example dot com"
    /// are merged one step at a time (at most six passes).
    /// </summary>
    private static string JoinSpokenDots(string text)
    {
        // Each pass joins one dot; the limit of six bounds the work on long chains and on text
        // where matches keep recurring.
        for (var i = 0; i < 6; i++)
        {
            var merged = false;
            foreach (Match m in SpokenDot().Matches(text))
            {
                var right = m.Groups["right"].Value;
                // Only join when the right side is already dotted or a known top-level domain.
                if (!(right.Contains('.') || Tlds.Contains(right)))
                    continue;
                var joined = m.Groups["left"].Value + "." + right.ToLowerInvariant();
                // The text changes here, so remaining matches from this scan have stale indices;
                // the loop restarts with a fresh scan.
                text = text[..m.Index] + joined + text[(m.Index + m.Length)..];
                merged = true;
                break;  // re-scan from the RIGHT end: overlapping matches go stale
            }
            if (!merged) break;
        }
        return text;
    }
}
