/*
 * Builds an in-memory game list from a JSON array of snake_case objects. FromJson deserializes
 * into the private RawGameEntry shape, drops items without an id, replaces missing strings and
 * lists with empty ones, and maps the kind text to GameKind, so each GameEntry it builds has
 * non-null fields. Blank input, a JSON null or an empty array all yield an empty catalog, while
 * malformed JSON throws JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SavePoint.Core;

public sealed class GameCatalog
{
    public IReadOnlyList<GameEntry> Entries { get; }

    public GameCatalog(IReadOnlyList<GameEntry> entries)
    {
        // A null list becomes an empty array, so Entries is never null for callers that iterate
        // it.
        Entries = entries ?? Array.Empty<GameEntry>();
    }

    public static GameCatalog FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new GameCatalog(Array.Empty<GameEntry>());
        }

        var raw = JsonSerializer.Deserialize<List<RawGameEntry>>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
        if (raw is null || raw.Count == 0)
        {
            return new GameCatalog(Array.Empty<GameEntry>());
        }

        var entries = new List<GameEntry>(raw.Count);
        foreach (var rawEntry in raw)
        {
            // Entries with a missing or blank id are skipped silently rather than failing the
            // whole load.
            if (string.IsNullOrWhiteSpace(rawEntry.Id))
            {
                continue;
            }

            entries.Add(new GameEntry(
                Id: rawEntry.Id,
                NameKo: rawEntry.NameKo ?? string.Empty,
                Kind: ParseKind(rawEntry.Kind),
                ExeNames: rawEntry.ExeNames ?? new List<string>(),
                AmbiguousExeNames: rawEntry.AmbiguousExeNames ?? new List<string>(),
                SignerHint: rawEntry.SignerHint ?? string.Empty,
                WindowTitleHints: rawEntry.WindowTitleHints ?? new List<string>()));
        }

        return new GameCatalog(entries);
    }

    private static GameKind ParseKind(string? kind)
    {
        // The text is trimmed and lower-cased, so " Launcher " maps to Launcher, while null, empty
        // or any other text falls back to Game.
        return kind?.Trim().ToLowerInvariant() switch
        {
            "launcher" => GameKind.Launcher,
            "emulator" => GameKind.Emulator,
            _ => GameKind.Game,
        };
    }

    private sealed class RawGameEntry
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name_ko")]
        public string? NameKo { get; set; }

        [JsonPropertyName("kind")]
        public string? Kind { get; set; }

        [JsonPropertyName("exe_names")]
        public List<string>? ExeNames { get; set; }

        [JsonPropertyName("ambiguous_exe_names")]
        public List<string>? AmbiguousExeNames { get; set; }

        [JsonPropertyName("signer_hint")]
        public string? SignerHint { get; set; }

        [JsonPropertyName("window_title_hints")]
        public List<string>? WindowTitleHints { get; set; }
    }
}
