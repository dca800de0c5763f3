/*
 * Turns one dnsproxy log line into a DnsQueryEntry. The line must hold an exchange result and a
 * quoted question with a domain and record type, and a separate duration field is read when
 * present.
 */
using System.Text.RegularExpressions;

namespace ZentaFen.Core;

/// <summary>One observed DNS query; DurationMs is null when the log line carried no duration.</summary>
public sealed record DnsQueryEntry(long Id, DateTimeOffset Timestamp, string Domain, string Type, bool Success, DnsProtocol Protocol, long? DurationMs, string? Error);

/// <summary>Parser for dnsproxy log lines.</summary>
public static partial class DnsProxyLogParser {
    /// <summary>Parses a dnsproxy log line without exposing raw queries or response content.</summary>
    public static bool TryParse(string line, long id, DnsProtocol protocol, out DnsQueryEntry? entry) {
        entry = null; var match = QuestionRegex().Match(line); if (!match.Success) return false;
        var domain = match.Groups["domain"].Value.TrimEnd('.');
        // The trailing root dot is removed first, so single-label names are rejected.
        if (string.IsNullOrWhiteSpace(domain) || !domain.Contains('.')) return false;
        var type = match.Groups["type"].Value.ToUpperInvariant();
        // The result group can only be "successfully finished" or "failed".
        var success = match.Groups["result"].Value.StartsWith("successfully", StringComparison.OrdinalIgnoreCase);
        long? duration = null; var durationMatch = DurationRegex().Match(line);
        // Parsing uses the invariant culture, so "12.6ms" becomes 12.6 and rounds to 13.
        if (durationMatch.Success && double.TryParse(durationMatch.Groups["duration"].Value, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var ms)) duration = Math.Max(0, (long)Math.Round(ms));
        // The timestamp is the local time of parsing, not a time taken from the log line.
        entry = new DnsQueryEntry(id, DateTimeOffset.Now, domain, type, success, protocol, duration, success ? null : "Ошибка upstream"); return true;
    }
    /// <summary>
    /// A literal backslash-t or a real tab is accepted between the question fields.
    /// </summary>
    [GeneratedRegex("(?i)\\bexchange (?<result>successfully finished|failed)\\b.*?\\bquestion=\";(?<domain>[a-z0-9_.-]+)(?:\\\\t|\\t)IN(?:\\\\t|\\t)\\s*(?<type>[a-z0-9]+)\"", RegexOptions.CultureInvariant)] private static partial Regex QuestionRegex();
    [GeneratedRegex("(?i)\\bduration=(?<duration>\\d+(?:\\.\\d+)?)ms\\b", RegexOptions.CultureInvariant)] private static partial Regex DurationRegex();
}
