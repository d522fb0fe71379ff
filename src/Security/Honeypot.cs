using System.Net;
using System.Text;
using rpGUARD.Models;

namespace rpGUARD.Security;

/// <summary>Outcome of poking a request at the trap list.</summary>
public enum HoneypotResult { Pass, Block, Tarpit, Labyrinth }

/// <summary>
/// Decoy endpoints (.env, .git/config, phpmyadmin …). Legitimate traffic never requests
/// these paths, so the trap costs it nothing and reveals the caller.
/// </summary>
public sealed class Honeypot
{
    private readonly HoneypotConfig _cfg;

    public Honeypot(HoneypotConfig cfg) => _cfg = cfg;

    public int TarpitSeconds => _cfg.TarpitSeconds;

    /// <param name="matchedTrap">The trap path that matched, for logging and DDoS strikes. An out
    /// value rather than instance state, as one instance serves concurrent requests.</param>
    public HoneypotResult Evaluate(string path, out string? matchedTrap)
    {
        matchedTrap = null;
        if (!_cfg.Enabled) return HoneypotResult.Pass;
        foreach (var trap in _cfg.Traps)
        {
            if (string.IsNullOrWhiteSpace(trap)) continue;
            // This is a prefix match, so "/.git" also catches "/.github" and anything else that
            // starts the same way.
            if (path.StartsWith(trap, StringComparison.OrdinalIgnoreCase))
            {
                matchedTrap = trap;
                // Any Action value it does not recognise, including "block", falls back to Block.
                return _cfg.Action.ToLowerInvariant() switch
                {
                    "tarpit" => HoneypotResult.Tarpit,
                    "labyrinth" => HoneypotResult.Labyrinth,
                    _ => HoneypotResult.Block,
                };
            }
        }
        return HoneypotResult.Pass;
    }

    /// <summary>
    /// A page of links leading ever deeper, so a misbehaving crawler burns its own budget
    /// while we serve junk instead of touching a real backend.
    /// </summary>
    public static string LabyrinthBody(string path)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><title>Index</title></head><body><ul>");
        // string.GetHashCode is randomised per process, so the same path produces different links
        // after each restart.
        var seed = path.GetHashCode();
        // The path is HTML-encoded before it goes into href and link text, so an echoed path
        // cannot inject markup.
        var basePath = WebUtility.HtmlEncode(path.TrimEnd('/'));
        for (var i = 0; i < 12; i++)
        {
            // unchecked lets the multiplication wrap instead of throwing, which keeps the sequence
            // going.
            seed = unchecked(seed * 1103515245 + 12345);
            // The remainder can be negative, so Math.Abs keeps it in 0..16777214, which formats as
            // at most six hex digits.
            var rnd = Math.Abs(seed % 16777215).ToString("x6");
            sb.Append($"<li><a href=\"{basePath}/{rnd}\">{rnd}</a></li>");
        }
        sb.Append("</ul></body></html>");
        return sb.ToString();
    }
}
