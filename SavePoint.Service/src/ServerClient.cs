using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using SavePoint.Core;

namespace SavePoint.Service;

/// <summary>
/// 서버(Supabase Auth + PostgREST) 동기화 호출. 모든 호출에 apikey를, /rest/v1 호출에는 Bearer 토큰을 붙이고,
/// 2xx가 아닌 응답은 HttpRequestException으로 던진다.
/// </summary>
public sealed class ServerClient
{
    private readonly HttpClient _httpClient;
    private readonly GuardOptions _options;

    public ServerClient(HttpClient httpClient, IOptions<GuardOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
    }

    /// <summary>서버 주소와 공개 키가 모두 설정돼 있는지.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_options.ServerUrl) && !string.IsNullOrWhiteSpace(_options.ServerAnonKey);

    /// <summary>리프레시 토큰으로 새 액세스 토큰을 받는다. 서버는 리프레시 토큰도 새로 바꿔 준다.</summary>
    public async Task<(string UserId, string RefreshToken, string AccessToken)> RefreshTokenAsync(
        DeviceToken token, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Post, "/auth/v1/token?grant_type=refresh_token", null,
            new { refresh_token = token.RefreshToken }, null, ct);
        var root = doc!.RootElement;
        var userId = root.TryGetProperty("user", out var user) && user.TryGetProperty("id", out var id)
            ? id.GetString() ?? token.UserId
            : token.UserId;
        return (userId, root.GetProperty("refresh_token").GetString()!, root.GetProperty("access_token").GetString()!);
    }

    /// <summary>이 기기 사용자에게 연결된 기기 줄. 없으면 null(아직 연결 전이거나 부모가 해제함).</summary>
    public async Task<PairedInfo?> GetDeviceAsync(string accessToken, string userId, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get,
            "/rest/v1/devices?select=id,nickname&device_user_id=eq." + Uri.EscapeDataString(userId), accessToken, null, null, ct);
        var rows = doc!.RootElement;
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
        {
            return null;
        }

        var nickname = rows[0].TryGetProperty("nickname", out var nick) ? nick.GetString() ?? string.Empty : string.Empty;
        return new PairedInfo(rows[0].GetProperty("id").GetString()!, nickname);
    }

    /// <summary>서버에 있는 설정(settings.json 객체 원문)과 updated_at. 없으면 null.</summary>
    public async Task<(string SettingsJson, string UpdatedAt)?> GetSettingsAsync(
        string accessToken, string deviceId, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get,
            "/rest/v1/device_settings?select=settings,updated_at&device_id=eq." + Uri.EscapeDataString(deviceId),
            accessToken, null, null, ct);
        var rows = doc!.RootElement;
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
        {
            return null;
        }

        return (rows[0].GetProperty("settings").GetRawText(), rows[0].GetProperty("updated_at").GetString()!);
    }

    /// <summary>서버에 설정이 없을 때 이 PC의 설정을 올린다. 서버가 매긴 updated_at을 돌려준다.</summary>
    public async Task<string> PushSettingsAsync(string accessToken, string deviceId, string settingsJson, CancellationToken ct = default)
    {
        using var settings = JsonDocument.Parse(settingsJson);
        using var doc = await SendAsync(HttpMethod.Post, "/rest/v1/device_settings", accessToken,
            new { device_id = deviceId, settings = settings.RootElement }, "return=representation", ct);
        return doc!.RootElement[0].GetProperty("updated_at").GetString()!;
    }

    /// <summary>이 기기에 온 원격 명령들(오래된 것부터).</summary>
    public async Task<List<RemoteCommandDto>> GetCommandsAsync(string accessToken, string deviceId, CancellationToken ct = default)
    {
        using var doc = await SendAsync(HttpMethod.Get,
            "/rest/v1/commands?select=id,type,payload,created_at&device_id=eq." + Uri.EscapeDataString(deviceId) + "&order=created_at.asc",
            accessToken, null, null, ct);
        return doc!.RootElement.Deserialize<List<RemoteCommandDto>>() ?? new List<RemoteCommandDto>();
    }

    /// <summary>활동 기억 줄들을 올린다.</summary>
    public async Task UploadActivityAsync(string accessToken, string deviceId, IReadOnlyList<ActivitySegment> segments, CancellationToken ct = default)
    {
        var rows = segments.Select(s => new
        {
            device_id = deviceId,
            start = s.Start,
            end = s.End,
            exe_name = s.ExeName,
            window_title = s.WindowTitle,
            game_id = s.GameId,
        });
        using var _ = await SendAsync(HttpMethod.Post, "/rest/v1/activity", accessToken, rows, "return=minimal", ct);
    }

    /// <summary>부모에게 알림(연장 요청, 처음 보는 프로그램 등)을 보낸다.</summary>
    public async Task SendAlertAsync(string accessToken, string deviceId, string eventType, object payload, CancellationToken ct = default)
    {
        using var _ = await SendAsync(HttpMethod.Post, "/rest/v1/alerts", accessToken,
            new { device_id = deviceId, event_type = eventType, payload }, "return=minimal", ct);
    }

    private async Task<JsonDocument?> SendAsync(
        HttpMethod method, string pathAndQuery, string? accessToken, object? body, string? prefer, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, _options.ServerUrl.TrimEnd('/') + pathAndQuery);
        req.Headers.Add("apikey", _options.ServerAnonKey);
        if (accessToken is not null)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (prefer is not null)
        {
            req.Headers.Add("Prefer", prefer);
        }

        if (body is not null)
        {
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        using var res = await _httpClient.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
        }

        var text = await res.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
    }
}
