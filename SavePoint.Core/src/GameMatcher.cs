/*
 * Identifies which catalog game a running process belongs to. Match extracts the bare file name
 * from the process path, has TryMatchEntry test it against every catalog entry, and keeps the
 * candidate with the highest strength rank. MatchAny retries with alternate names, normalized to a
 * .exe file name, only while no match has been found. Catalog exe names are compared by file name
 * alone and case-insensitively, so path prefixes on either side do not matter.
 */
namespace SavePoint.Core;

public record ProcessInfo(
    string ExeName,
    string? Signer,
    string? WindowTitle);

public record GameMatch(
    string GameId,
    MatchStrength Strength);

public static class GameMatcher
{
    public static GameMatch? MatchAny(GameCatalog catalog, ProcessInfo p, params string[] originalNames)
    {
        // The process's own name wins, and later names are tried only while result is still null.
        var result = Match(catalog, p);
        foreach (var name in originalNames)
        {
            if (result is not null)
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var exe = name;
            // Example: "setup.exe.mui" becomes "setup.exe", and "Game" becomes "Game.exe".
            if (exe.EndsWith(".mui", StringComparison.OrdinalIgnoreCase))
            {
                exe = exe[..^4];
            }

            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                exe += ".exe";
            }

            // Signer and window title stay those of the original process; only the exe name is
            // replaced.
            result = Match(catalog, p with { ExeName = exe });
        }

        return result;
    }

    public static GameMatch? Match(GameCatalog catalog, ProcessInfo p)
    {
        if (catalog is null || p is null)
        {
            return null;
        }

        var processFileName = ExtractFileName(p.ExeName);
        if (string.IsNullOrWhiteSpace(processFileName))
        {
            return null;
        }

        GameMatch? best = null;
        var bestRank = 0;

        foreach (var entry in catalog.Entries)
        {
            var candidate = TryMatchEntry(entry, processFileName, p.Signer, p.WindowTitle);
            if (candidate is null)
            {
                continue;
            }

            var rank = GetStrengthRank(candidate.Strength);
            // Because the comparison is strict, a tie keeps the earlier catalog entry, and a rank
            // of 0 is never selected.
            if (rank > bestRank)
            {
                best = candidate;
                bestRank = rank;
            }
        }

        return best;
    }

    private static GameMatch? TryMatchEntry(
        GameEntry entry,
        string exeFileName,
        string? signer,
        string? windowTitle)
    {
        // An entry that lists the name among its plain exe names never reaches the ambiguous
        // check, and it always matches at least at ExeName strength.
        if (ContainsExeName(entry.ExeNames, exeFileName))
        {
            if (MatchesSigner(entry.SignerHint, signer))
            {
                return new GameMatch(entry.Id, MatchStrength.ExeNameAndSigner);
            }

            return new GameMatch(entry.Id, MatchStrength.ExeName);
        }

        // A name in the ambiguous list is not enough on its own; a signer or window-title hint
        // must confirm it, otherwise the entry does not match.
        if (ContainsExeName(entry.AmbiguousExeNames, exeFileName))
        {
            if (MatchesSigner(entry.SignerHint, signer) || MatchesWindowTitle(entry.WindowTitleHints, windowTitle))
            {
                return new GameMatch(entry.Id, MatchStrength.AmbiguousConfirmed);
            }
        }

        return null;
    }

    private static bool ContainsExeName(IReadOnlyList<string> list, string exeFileName)
    {
        foreach (var item in list)
        {
            var fileName = ExtractFileName(item);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            if (string.Equals(fileName, exeFileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool MatchesSigner(string? signerHint, string? signer)
    {
        if (string.IsNullOrWhiteSpace(signerHint) || string.IsNullOrWhiteSpace(signer))
        {
            return false;
        }

        // The hint only has to appear somewhere within the signer text, ignoring case.
        return signer.Contains(signerHint, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesWindowTitle(IReadOnlyList<string> windowTitleHints, string? windowTitle)
    {
        if (string.IsNullOrWhiteSpace(windowTitle))
        {
            return false;
        }

        foreach (var hint in windowTitleHints)
        {
            if (string.IsNullOrWhiteSpace(hint))
            {
                continue;
            }

            if (windowTitle.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string ExtractFileName(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return string.Empty;
        }

        var trimmed = rawPath.Trim();
        var lastBackslash = trimmed.LastIndexOf('\\');
        var lastSlash = trimmed.LastIndexOf('/');
        // Both separators are considered, so "C:\Games/bin\run.exe" yields "run.exe". A trailing
        // separator yields an empty string, which Match treats as no match.
        var separatorIndex = Math.Max(lastBackslash, lastSlash);
        if (separatorIndex < 0)
        {
            return trimmed;
        }

        return trimmed[(separatorIndex + 1)..];
    }

    /// <summary>
    /// AmbiguousConfirmed ranks above a bare ExeName match but below an exe name backed by a
    /// matching signer.
    /// </summary>
    private static int GetStrengthRank(MatchStrength strength) => strength switch
    {
        MatchStrength.ExeNameAndSigner => 3,
        MatchStrength.AmbiguousConfirmed => 2,
        MatchStrength.ExeName => 1,
        _ => 0,
    };
}
