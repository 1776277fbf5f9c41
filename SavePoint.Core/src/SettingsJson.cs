/*
 * Converts Settings to and from JSON. Writing uses System.Text.Json with indented output, enums as
 * names and times as "HH:mm". Reading walks a JsonDocument by hand, matching property names
 * case-insensitively and taking each missing or wrongly typed field from the Elementary456 age
 * preset, so partial or hand-edited files still load; blank, non-object or malformed JSON yields
 * the whole preset. Numbers are clamped to fixed ranges before the Settings is built.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SavePoint.Core;

/// <summary>Settings를 JSON 텍스트로 직렬화·역직렬화하는 보조 기능입니다.</summary>
public static class SettingsJson
{
    /// <summary>
    /// Built once and shared by every Serialize call.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    /// <summary>설정을 보기 좋은 들여쓰기 JSON 문자열로 변환합니다.</summary>
    public static string Serialize(Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return JsonSerializer.Serialize(settings, SerializerOptions);
    }

    /// <summary>JSON 문자열을 설정 객체로 변환합니다.</summary>
    public static Settings Deserialize(string json)
    {
        // The preset is both the whole result for unusable input and the source of per-field
        // defaults.
        var fallback = AgePresets.For(AgeGroup.Elementary456);
        if (string.IsNullOrWhiteSpace(json))
        {
            return fallback;
        }

        try
        {
            // JsonDocument.Parse throws JsonException on malformed text, which the catch below
            // turns into the preset.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return fallback;
            }

            var weekdayLimitMinutes = TryGetInt(root, nameof(Settings.WeekdayLimitMinutes), out var weekdayMinutes)
                ? weekdayMinutes
                : fallback.WeekdayLimitMinutes;
            var weekendLimitMinutes = TryGetInt(root, nameof(Settings.WeekendLimitMinutes), out var weekendMinutes)
                ? weekendMinutes
                : fallback.WeekendLimitMinutes;
            var scheduleEnabled = TryGetBool(root, nameof(Settings.ScheduleEnabled), out var enabled)
                ? enabled
                : fallback.ScheduleEnabled;

            // A Rules array replaces the preset rules even if every entry is skipped, giving an
            // empty list; only a missing or non-array property keeps the preset's rules.
            var rules = TryGetPropertyIgnoreCase(root, nameof(Settings.Rules), out var rulesElem)
                        && rulesElem.ValueKind is JsonValueKind.Array
                ? ParseRules(rulesElem)
                : fallback.Rules;

            var gameLimits = TryGetPropertyIgnoreCase(root, nameof(Settings.GameLimits), out var gamesElem)
                             && gamesElem.ValueKind is JsonValueKind.Array
                ? ParseGameLimits(gamesElem)
                : fallback.GameLimits;

            var maxGraceMinutes = TryGetInt(root, nameof(Settings.MaxGraceMinutes), out var graceMinutes)
                ? graceMinutes
                : fallback.MaxGraceMinutes;

            // Daily limits are clamped to 0–1440 minutes, one day, and grace to 0–120; a weekday
            // limit of 2000 becomes 1440 and -5 becomes 0.
            return new Settings(
                ClampMinutes(weekdayLimitMinutes),
                ClampMinutes(weekendLimitMinutes),
                scheduleEnabled,
                rules,
                gameLimits,
                Math.Clamp(maxGraceMinutes, 0, 120));
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Entries that are not objects, lack a non-blank Id, or lack a valid "HH:mm" Start or End are
    /// skipped instead of failing the whole load.
    /// </summary>
    private static List<TimeRule> ParseRules(JsonElement arrayElem)
    {
        var rules = new List<TimeRule>();
        foreach (var el in arrayElem.EnumerateArray())
        {
            if (el.ValueKind is not JsonValueKind.Object)
            {
                continue;
            }

            if (!TryGetString(el, nameof(TimeRule.Id), out var idText) || string.IsNullOrWhiteSpace(idText))
            {
                continue;
            }

            if (!TryGetString(el, nameof(TimeRule.Start), out var startText) || !TryParseTimeOnly(startText, out var start))
            {
                continue;
            }

            if (!TryGetString(el, nameof(TimeRule.End), out var endText) || !TryParseTimeOnly(endText, out var end))
            {
                continue;
            }

            var name = TryGetString(el, nameof(TimeRule.Name), out var nameText) && nameText is not null ? nameText : string.Empty;
            // Missing or unrecognised optional fields default to an empty name, Allow mode, all
            // days, enabled and Schedule kind; enum names match regardless of case.
            var mode = TryGetString(el, nameof(TimeRule.Mode), out var modeText) && Enum.TryParse<RuleMode>(modeText, ignoreCase: true, out var parsedMode) ? parsedMode : RuleMode.Allow;
            var days = TryGetString(el, nameof(TimeRule.Days), out var daysText) && Enum.TryParse<RuleDays>(daysText, ignoreCase: true, out var parsedDays) ? parsedDays : RuleDays.All;
            // Enabled is false only for a literal false; an absent or non-boolean value means
            // true.
            var enabled = !TryGetBool(el, nameof(TimeRule.Enabled), out var parsedEnabled) || parsedEnabled;
            var kind = TryGetString(el, nameof(TimeRule.Kind), out var kindText) && Enum.TryParse<RuleKind>(kindText, ignoreCase: true, out var parsedKind) ? parsedKind : RuleKind.Schedule;

            rules.Add(new TimeRule(idText, name, mode, start, end, days, enabled, kind));
        }

        return rules;
    }

    /// <summary>
    /// Skips non-object entries and ones without a non-blank GameId; a missing DailyMinutes becomes
    /// 0, and Blocked is true only for a literal true.
    /// </summary>
    private static List<GameLimit> ParseGameLimits(JsonElement arrayElem)
    {
        var games = new List<GameLimit>();
        foreach (var el in arrayElem.EnumerateArray())
        {
            if (el.ValueKind is not JsonValueKind.Object)
            {
                continue;
            }

            if (!TryGetString(el, nameof(GameLimit.GameId), out var gameId) || string.IsNullOrWhiteSpace(gameId))
            {
                continue;
            }

            var dailyMinutes = TryGetInt(el, nameof(GameLimit.DailyMinutes), out var parsedMinutes)
                ? parsedMinutes
                : 0;
            var blocked = TryGetBool(el, nameof(GameLimit.Blocked), out var parsedBlocked) && parsedBlocked;

            games.Add(new GameLimit(gameId, ClampMinutes(dailyMinutes), blocked));
        }

        return games;
    }

    private static int ClampMinutes(int minutes) => Math.Clamp(minutes, 0, 1440);

    /// <summary>
    /// Only trimmed two-digit 24-hour "HH:mm" text parses: "07:30" works, while "7:30" and "24:00"
    /// fail.
    /// </summary>
    private static bool TryParseTimeOnly(string? text, out TimeOnly result)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            result = default;
            return false;
        }

        return TimeOnly.TryParseExact(text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
    }

    /// <summary>
    /// Linear scan; when names differ only by case, the first matching property wins.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static bool TryGetInt(JsonElement obj, string name, out int value)
    {
        // The value must be a JSON number that fits an int, so 30.5 or 3000000000 fail and the
        // caller falls back.
        if (TryGetPropertyIgnoreCase(obj, name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    private static bool TryGetBool(JsonElement obj, string name, out bool value)
    {
        // Only literal true or false counts; the string "true" does not.
        if (TryGetPropertyIgnoreCase(obj, name, out var el) && (el.ValueKind is JsonValueKind.True or JsonValueKind.False))
        {
            value = el.GetBoolean();
            return true;
        }

        value = false;
        return false;
    }

    private static bool TryGetString(JsonElement obj, string name, out string? value)
    {
        // Only JSON strings count; numbers are not turned into text.
        if (TryGetPropertyIgnoreCase(obj, name, out var el) && el.ValueKind == JsonValueKind.String)
        {
            value = el.GetString();
            return true;
        }

        value = null;
        return false;
    }

    private static JsonSerializerOptions CreateSerializerOptions() => new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter(),
            new HhMmTimeOnlyJsonConverter()
        }
    };

    /// <summary>
    /// Writes TimeOnly as "HH:mm" and reads it back through TryParseTimeOnly, throwing
    /// JsonException for any other format.
    /// </summary>
    private sealed class HhMmTimeOnlyJsonConverter : JsonConverter<TimeOnly>
    {
        public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.GetString();
            if (TryParseTimeOnly(text, out var time))
            {
                return time;
            }

            throw new JsonException("유효하지 않은 시각 형식입니다.");
        }

        public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("HH:mm", CultureInfo.InvariantCulture));
    }
}
