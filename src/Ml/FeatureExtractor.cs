/*
 * Reduces a request's method, path, query, header count and user agent to the numeric
 * RequestFeatures that AnomalyScorer.Score weighs. Flags are stored as 0 or 1 doubles, so every
 * feature goes through the same arithmetic.
 */
namespace rpGUARD.Ml;

using System;
using System.Collections.Generic;

public readonly struct RequestFeatures
{
    public double PathLength { get; init; }
    public double QueryLength { get; init; }
    public double ParamCount { get; init; }
    public double SpecialCharRatio { get; init; }
    public double PathEntropy { get; init; }
    public double HeaderCount { get; init; }
    public double NoUserAgent { get; init; }
    public double UncommonMethod { get; init; }
}

public static class FeatureExtractor
{
    /// <summary>
    /// Case-insensitive, so "get" counts as common; PUT, DELETE and any other method set
    /// UncommonMethod to 1.
    /// </summary>
    private static readonly HashSet<string> CommonMethods = new(StringComparer.OrdinalIgnoreCase) { "GET", "POST", "HEAD" };

    public static RequestFeatures Extract(string method, string path, string query, int headerCount, string userAgent)
    {
        string combined = path + query;
        int special = 0;
        foreach (char c in combined)
        {
            // Letters, digits and / . - _ count as ordinary; anything else, such as ?, =, %, & or
            // quotes, counts as special.
            if (!char.IsLetterOrDigit(c) && c != '/' && c != '.' && c != '-' && c != '_') special++;
        }

        // A leading ? is dropped and empty segments are ignored: "?a=1&&b=2" gives 2.
        double paramCount = string.IsNullOrEmpty(query) ? 0 : query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Length;
        return new RequestFeatures
        {
            PathLength = path.Length,
            QueryLength = query.Length,
            ParamCount = paramCount,
            SpecialCharRatio = combined.Length == 0 ? 0 : (double)special / combined.Length,
            PathEntropy = Entropy(combined),
            HeaderCount = headerCount,
            NoUserAgent = string.IsNullOrWhiteSpace(userAgent) ? 1 : 0,
            UncommonMethod = CommonMethods.Contains(method) ? 0 : 1,
        };
    }

    /// <summary>
    /// Shannon entropy in bits per character, computed over path plus query; "aabb" gives 1.0, and
    /// a single repeated character gives 0.
    /// </summary>
    private static double Entropy(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        var counts = new Dictionary<char, int>();
        foreach (char c in s)
        {
            counts[c] = counts.TryGetValue(c, out int n) ? n + 1 : 1;
        }
        double entropy = 0;
        foreach (int n in counts.Values)
        {
            double p = (double)n / s.Length;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }
}
