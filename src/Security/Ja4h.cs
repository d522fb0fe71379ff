using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace rpGUARD.Security;

/// <summary>
/// JA4H: a stable fingerprint of the <i>shape</i> of an HTTP request (method, protocol
/// version, which meaningful headers are present, primary language) independent of the
/// values a bot rotates, such as cookie contents. It is not a cryptographic token and it
/// never sees the body.
///
/// Format: {method(2)}{version(2)}{c|n}{r|n}{count:2}{lang(4)}_{header-set hash(12)}
/// </summary>
public static class Ja4h
{
    /// <param name="headers">Header names and their values. Only the names are part of the
    /// input — a header's value never changes the fingerprint.</param>
    public static string Compute(string method, string httpVersion,
        IEnumerable<KeyValuePair<string, string>> headers, string acceptLanguage)
    {
        var names = new List<string>();
        var hasCookie = false;
        var hasReferer = false;
        foreach (var (k, _) in headers)
        {
            var lower = k.ToLowerInvariant();
            // Cookie and Referer only set the c/r flags and are neither counted nor hashed, so
            // changing their presence alone alters just one letter.
            if (lower == "cookie") { hasCookie = true; continue; }
            if (lower == "referer") { hasReferer = true; continue; }
            // Pseudo-headers such as :authority are skipped, so HTTP/2 and HTTP/1.1 requests with
            // the same real headers hash alike.
            if (lower.StartsWith(':')) continue;
            // Names are kept in arrival order, so the same headers sent in a different order
            // produce a different hash.
            names.Add(lower);
        }

        var methodPart = (method.Length >= 2 ? method[..2] : method).ToLowerInvariant();
        // An unknown version string is counted as "11" rather than rejected.
        var versionPart = httpVersion switch
        {
            "1.0" or "HTTP/1.0" => "10",
            "1.1" or "HTTP/1.1" => "11",
            "2.0" or "HTTP/2" or "2" => "20",
            "3.0" or "HTTP/3" or "3" => "30",
            _ => "11",
        };
        var cookiePart = hasCookie ? "c" : "n";
        var refererPart = hasReferer ? "r" : "n";
        // The count is capped at 99 to stay two characters wide, while the hash still covers every
        // name.
        var countPart = Math.Min(99, names.Count).ToString("00", CultureInfo.InvariantCulture);

        var langPart = "0000";
        if (!string.IsNullOrWhiteSpace(acceptLanguage))
        {
            var lang = acceptLanguage.Split(',')[0].Split(';')[0].Trim().ToLowerInvariant();
            lang = lang.Replace("-", "");
            // For example "en-US,fr;q=0.8" becomes "enus", and "de" is padded to "de00".
            langPart = lang.Length >= 4 ? lang[..4] : lang.PadRight(4, '0');
        }

        var hdrHash = ShortHash(string.Join(",", names));
        return $"{methodPart}{versionPart}{cookiePart}{refererPart}{countPart}{langPart}_{hdrHash}";
    }

    private static string ShortHash(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        var sb = new StringBuilder(12);
        // The first 6 bytes of the SHA-256 give the 12 hex characters of the format.
        for (var i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }
}
