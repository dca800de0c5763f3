/*
 * Scrubs diagnostic text. Clean masks registered secrets, endpoints, credentials, long tokens and
 * domains, and caps the length. ForExport runs Clean, then replaces local names, profile paths and
 * IP addresses with keyed aliases, so repeated values stay linkable without being readable.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaFen.Core;

public static class DiagnosticPrivacy
{
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Secrets = new();
    private static readonly byte[] AliasKey = RandomNumberGenerator.GetBytes(32);

    public static void RegisterSecret(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        Secrets.TryAdd(value, 0);
    }

    public static string Clean(string? value)
    {
        var text = value ?? "";
        // Longest first, so a secret that contains a shorter secret is masked whole instead of
        // leaving a readable tail.
        foreach (var secret in Secrets.Keys.OrderByDescending(x => x.Length))
            text = text.Replace(secret, "[secret]", StringComparison.Ordinal);

        // Endpoints are masked before the domain rule runs, so a URL becomes one marker rather
        // than a domain marker inside leftover path text.
        text = Regex.Replace(text, @"(?i)(?:https?|tls|dot|sdns)://[^\s""<>]+", "[endpoint]");
        text = Regex.Replace(text, @"(?i)(?:authorization|cookie|access_token|refresh_token|secret|verification_code)\s*[:=]\s*[^\r\n,}]+", "[credential]");
        text = Regex.Replace(text, @"(?i)bearer\s+\S+", "[credential]");
        text = Regex.Replace(text, @"\b[a-zA-Z0-9_-]{24,}(?:\.[a-zA-Z0-9_-]+)*\b", "[identifier]");
        // The last label must start with a letter, so dotted IPv4 numbers survive Clean and are
        // aliased later in ForExport.
        text = Regex.Replace(text, @"(?i)\b(?:[a-z0-9_-]+\.)+[a-z][a-z0-9-]{1,62}\b", "[domain]");
        return text.Length <= 6_000 ? text : text[..6_000] + " [truncated]";
    }

    public static string ForExport(string? text)
    {
        text = Clean(text);
        // Names of two characters or fewer are skipped, so short names do not replace fragments of
        // unrelated words.
        foreach (var name in new[] { Environment.UserName, Environment.MachineName })
            if (name.Length > 2)
                text = text.Replace(name, Alias(name), StringComparison.OrdinalIgnoreCase);

        text = Regex.Replace(text, @"(?i)[a-z]:\\(?:users|documents and settings)\\[^\\\s""]+", m => Alias(m.Value));
        text = Regex.Replace(text, @"(?<![\w.])(?:\d{1,3}\.){3}\d{1,3}(?![\w.])", m => Alias(m.Value));
        // The lookahead skips clock times such as 12:30:45, which would otherwise match as
        // colon-separated hex groups.
        text = Regex.Replace(text, @"(?i)(?<![\w:])(?!\d{1,2}:\d{2}:\d{2}(?![\w:]))(?:[a-f0-9]{0,4}:){2,}[a-f0-9:%]{0,20}", m => Alias(m.Value));
        return text;
    }

    private static string Alias(string value)
    {
        // Ten hex digits of HMAC-SHA256 under a key drawn once per process, so equal inputs get the
        // same alias within a run, and hashing guesses cannot recover the value.
        var hash = Convert.ToHexString(HMACSHA256.HashData(AliasKey, Encoding.UTF8.GetBytes(value)))[..10];
        return "[p-" + hash + "]";
    }
}
