using System.Text.RegularExpressions;
using rpGUARD.Models;

namespace rpGUARD.Security;

/// <summary>Outcome of inspecting one request against the ruleset.</summary>
public sealed class WafVerdict
{
    public bool Matched { get; init; }

    /// <summary>Short rule identifier ("SQLI", "XSS", …) for the attack log.</summary>
    public string Rule { get; init; } = "";

    public static readonly WafVerdict Clean = new() { Matched = false };
}

/// <summary>
/// Signature WAF. Patterns are compiled once at <see cref="WafEngine"/> construction, so
/// inspection on the request path is a handful of pre-compiled <see cref="Regex"/> matches
/// and nothing is built per request.
///
/// The request target is URL-decoded before matching: attackers routinely percent-encode
/// payloads, and matching the raw string would be a trivial bypass.
/// </summary>
public sealed class WafEngine
{
    private readonly WafConfig _cfg;
    private readonly List<(string Tag, Regex Regex)> _rules = [];

    /// <summary>
    /// IgnoreCase covers encoded forms like "%2E%2E%2F" as well as mixed-case keywords.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    public WafEngine(WafConfig cfg)
    {
        _cfg = cfg;
        Build();
    }

    private void Build()
    {
        if (_cfg.Sqli)
            Add("SQLI",
                @"(\bunion\b.+\bselect\b|\bselect\b.+\bfrom\b|\binsert\b.+\binto\b|\bdrop\b\s+table|" +
                @"\bor\b\s+1\s*=\s*1|'\s*or\s*'1'\s*=\s*'1|;\s*--|\bxp_cmdshell\b|\bwaitfor\s+delay\b|" +
                @"\bunion\s+all\b|information_schema)");

        if (_cfg.Xss)
            Add("XSS",
                @"(<script\b|javascript:|onerror\s*=|onload\s*=|<iframe\b|<img[^>]+src\s*=\s*[""']?javascript:|" +
                @"document\.cookie|<svg\b[^>]*onload|alert\s*\()");

        if (_cfg.PathTraversal)
            Add("TRAVERSAL",
                @"(\.\./|\.\.\\|%2e%2e%2f|%2e%2e/|/etc/passwd|c:\\windows|/proc/self/environ|\.\.%2f)");

        if (_cfg.RemoteFileInclusion)
            Add("RFI",
                @"(=\s*https?://|=\s*ftp://|php://input|php://filter|data://text|expect://|\bfile_get_contents\b)");

        if (_cfg.ScannerUserAgents)
            Add("SCANNER",
                @"(sqlmap|nikto|nessus|acunetix|nmap\s|masscan|wpscan|dirbuster|gobuster|fuzz|havij|zgrab|" +
                @"curl/7\.(0|1)?[^\d]|libwww-perl)");

        foreach (var pat in _cfg.CustomPatterns)
        {
            if (string.IsNullOrWhiteSpace(pat)) continue;
            // Custom patterns are added after the built-in rules, so a built-in rule's tag wins
            // whenever both match.
            try { _rules.Add(("CUSTOM", new Regex(pat, Opts))); }
            catch (ArgumentException) { /* a bad custom pattern must not take the WAF down */ }
        }
    }

    private void Add(string rule, string pattern) => _rules.Add((rule, new Regex(pattern, Opts)));

    /// <summary>Inspects the decoded request target, the Referer and the User-Agent.
    /// The first matching rule wins; <see cref="WafVerdict.Clean"/> otherwise.</summary>
    public WafVerdict Inspect(string requestTarget, string userAgent, string referer)
    {
        if (!_cfg.Enabled) return WafVerdict.Clean;

        var decoded = SafeDecode(requestTarget);
        var decodedReferer = SafeDecode(referer);

        foreach (var (tag, rx) in _rules)
        {
            // SCANNER runs only against the User-Agent, and every other rule only against the
            // target and Referer.
            if (tag == "SCANNER")
            {
                if (rx.IsMatch(userAgent)) return new WafVerdict { Matched = true, Rule = tag };
                continue;
            }
            // The Referer is decoded like the target, so an encoded payload there is caught too.
            if (rx.IsMatch(decoded) || rx.IsMatch(decodedReferer))
                return new WafVerdict { Matched = true, Rule = tag };
        }
        return WafVerdict.Clean;
    }

    private static string SafeDecode(string value)
    {
        // On failure the raw value is matched instead, so a target that will not decode is still
        // inspected.
        try { return Uri.UnescapeDataString(value); }
        catch (Exception) { return value; }
    }
}
