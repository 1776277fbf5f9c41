using System.Text.Json;
using System.Text.Json.Serialization;

namespace SavePoint.Core;

/// <summary>
/// Asks the agent to extend the current daily limit. This is a request and does
/// not change state directly. The agent decides whether to honor it.
/// </summary>
public sealed record AgentExtensionRequest(int Minutes) : IpcMessage;

/// <summary>
/// Written by the agent and read by the helper to draw the overlay and by the menu
/// to show the countdown. Only <see cref="Locked"/> has safety weight; the rest is
/// display. <see cref="At"/> lets both sides notice a stale state file.
/// </summary>
public sealed record ServiceState(
    bool Locked,
    LockReason Reason,
    int? RemainingSeconds,
    DateTimeOffset At,
    // Display-only additions. None of these feed enforcement.
    // All defaulted so existing construction sites are unaffected.
    DateTimeOffset? NextUnlockAt = null,
    string? RuleName = null,
    RuleKind? RuleKind = null,
    IReadOnlyList<ScheduleItem>? Today = null,
    string? UpcomingName = null,
    RuleKind? UpcomingKind = null,
    bool ShortformBlocked = false,
    // The agent's enforcement setting. Defaults false so older callers are unaffected.
    bool Enforce = false,
    // How long the agent will keep holding the lock past its limit to protect an
    // in-progress match. Display only. Null when there's no active grace window.
    int? GraceRemainingSeconds = null,
    // True while a match newly started near the end of the remaining window.
    bool NewMatchNearEnd = false)
    : IpcMessage;

/// <summary>
/// Line-based JSON encode/decode for the helper's control channel. One record per line.
/// </summary>
public static class IpcJson
{
    /// <summary>Hard cap on the length of one line.</summary>
    public const int MaxLineLength = 1024 * 4;

    public static string ToLine(IpcMessage message) =>
        JsonSerializer.Serialize(message, Options);

    /// <summary>
    /// Parses one line, or returns null if it encodes no known record. Unknown-type and
    /// malformed lines degrade to null instead of throwing, so a newer peer's line never
    /// takes the reader down.
    /// </summary>
    public static IpcMessage? FromLine(string line, int maxLength = MaxLineLength)
    {
        if (string.IsNullOrWhiteSpace(line) || line.Length > maxLength) return null;

        try
        {
            return JsonSerializer.Deserialize<IpcMessage>(line, Options);
        }
        catch (JsonException)
        {
            return null;   // "unknown type", bad shape, or malformed JSON.
        }
        catch (NotSupportedException)
        {
            return null;   // no polymorphic metadata: never crash a reader
        }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
