namespace SavePoint.Core;

/// <summary>
/// Shortform-video lockdown for kids. Shortform is a separate vertical to Gaming. It is a
/// POLICY refinement of the browser: when shortform-lockdown is on, a URL that *is* a
/// shortform page must not load.
///
/// "Shortform-only" is deliberately narrow and hostname-exact (a leading "www." is ignored):
///   * YouTube: youtube.com/shorts/* and m.youtube.com/shorts/*.
///   * TikTok: tiktok.com and any *.tiktok.com host. Every tiktok path is shortform,
///     including the feed at the host root ("/").
///   * Instagram: instagram.com/reels/* and the /reel/* forms.
///
/// Parse-strict: a valid http(s) URL whose host+path match one of these surfaces returns
/// true. Everything else — other paths on those platforms, other hosts, malformed URLs —
/// returns false (do not block).
/// </summary>
public static class Shortform
{
    /// <summary>Game-ID of the shortform channel.</summary>
    public const string GameId = "shortform";

    // Inputs come from an untrusted URL, so cap the length before parsing.
    private const int MaxUrlLength = 2048;

    /// <summary>
    /// True when <paramref name="url"/> is a shortform (Shorts/TikTok/Reels) surface that
    /// shortform lockdown should refuse to load. Null, empty, overlong, non-http(s) or
    /// unparseable URLs all return false (do not block); so does every non-shortform path
    /// on those platforms (youtube.com/watch, instagram.com/p/…).
    ///
    /// Bare hosts WITHOUT a scheme are also accepted: https:// is prepended before parsing.
    /// </summary>
    public static bool IsShortformUrl(string? url)
    {
        // The length limit is checked on the untrimmed input, so surrounding whitespace counts
        // toward the 2048 characters.
        if (string.IsNullOrWhiteSpace(url) || url.Length > MaxUrlLength) return false;

        var raw = url.Trim();
        // No scheme (e.g. tiktok.com/@someuser/video/123, m.youtube.com/shorts/abc):
        // prepend https:// so the scheme-less form still classifies. Non-http(s) schemes
        // and hostless/garbage strings still fall through to the strict parse below → false.
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "https://" + raw;

        // Strings that still cannot be parsed as absolute URIs after the prefix return false here
        // instead of throwing.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];

        // AbsolutePath leaves out the query and fragment, so "youtube.com/watch?v=x" yields
        // "/watch" and is not blocked. The exact "/shorts" test together with the "/shorts/"
        // prefix test keeps a path like "/shortsx" unblocked.
        var path = uri.AbsolutePath.ToLowerInvariant();

        // YouTube Shorts: youtube.com/shorts (or m.youtube.com/shorts/…).
        if (host == "youtube.com" || host == "m.youtube.com")
            return path == "/shorts" || path.StartsWith("/shorts/", StringComparison.Ordinal);

        // TikTok: every surface, including the feed at the host root, is shortform,
        // so any tiktok host (incl. any subdomain) matches.
        if (host == "tiktok.com" || host.EndsWith(".tiktok.com", StringComparison.Ordinal))
            return true;

        // Instagram Reels: instagram.com/reels/* or /reel/*.
        if (host == "instagram.com")
            return path == "/reels" || path.StartsWith("/reels/", StringComparison.Ordinal) ||
                   path == "/reel"  || path.StartsWith("/reel/",  StringComparison.Ordinal);

        return false;
    }

    /// <summary>
    /// Where a kid is sent when shortform lockdown refuses a URL: the YouTube home page for a
    /// YouTube attempt, the Instagram home page for an Instagram attempt, and about:blank for
    /// anything else.
    /// </summary>
    public static string SafeRedirectFor(string? url)
    {
        // Null becomes empty and returns about:blank. The checks look anywhere in the lowercased
        // string, not just at a parsed host. YouTube is tested first, so a string that contains
        // both names gets the YouTube home page.
        var lower = (url ?? string.Empty).ToLowerInvariant();

        // YouTube attempt -> YouTube home page.
        if (lower.Contains("youtube.com"))
            return "https://www.youtube.com/";

        // Instagram attempt -> the Instagram home page, a real loadable surface.
        if (lower.Contains("instagram.com"))
            return "https://www.instagram.com/";

        // Anything else (TikTok included) -> about:blank.
        return "about:blank";
    }
}
