using System.Text.Json;
using System.Text.Json.Serialization;

namespace SavePoint.Service;

/// <summary>
///서버가 돌려주는 원격 명령 하나(<c>id</c>, <c>type</c>, <c>payload</c>, <c>created_at</c>)의 모양.
/// </summary>
public record RemoteCommandDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload")] JsonElement Payload,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);
