/*
 * Wraps the Supabase Auth and PostgREST calls used for pairing. Each method appends its endpoint
 * to the server URL with trailing slashes removed, sends the anon key as the apikey header, and
 * turns any non-success status into an HttpRequestException carrying only the status number.
 * Sign-up and refresh produce the user id, refresh token and access token. The pairing request and
 * link check then authenticate with that access token as a Bearer header. All calls share one
 * HttpClient.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SavePoint.Setup;

/// <summary>서버 PostgREST / Supabase Auth HTTP 호출 래퍼.</summary>
public class PairingClient
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// 테스트를 위해 HttpClient를 주입할 수 있습니다.
    /// null이면 내부에서 기본 HttpClient를 생성합니다.
    /// </summary>
    public PairingClient(HttpClient? httpClient = null)
    {
        // The 15-second timeout applies only to the internally created client. An injected client
        // keeps its own settings.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// 폰에서 스캔할 연결 URL을 생성합니다.
    /// parentAppUrl이 비어 있거나 유효하지 않으면 <see cref="InvalidOperationException"/>을 던집니다.
    /// </summary>
    /// <param name="parentAppUrl">부모 앱의 기준 주소.</param>
    /// <param name="code">발급된 연결 코드.</param>
    /// <returns>폰에서 스캔할 최종 URL.</returns>
    /// <exception cref="InvalidOperationException">parentAppUrl 미설정 시.</exception>
    public static string FormatPairingUrl(string parentAppUrl, string code)
    {
        // The URL must be absolute with an http or https scheme. A relative value or another
        // scheme such as ftp is rejected with the "not set" message.
        if (!Uri.TryCreate(parentAppUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("부모 앱 주소(ParentAppUrl)가 설정되지 않았습니다.");
        }

        // Trailing slashes are removed before "#pair=" and the code are appended. The code
        // therefore travels in the URL fragment, which browsers do not send in the request to the
        // host.
        return parentAppUrl.TrimEnd('/') + "#pair=" + code;
    }

    /// <summary>
    /// 익명 계정을 생성합니다.
    /// POST {serverUrl}/auth/v1/signup 에 공개 키를 사용해 빈 사용자를 등록합니다.
    /// </summary>
    public async Task<(string UserId, string RefreshToken, string AccessToken)> SignUpAnonymousAsync(
        string serverUrl, string anonKey, CancellationToken ct = default)
    {
        var url = serverUrl.TrimEnd('/') + "/auth/v1/signup";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", anonKey);
        // An empty JSON object body asks Auth to create a user with no credentials.
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        using var res = await _httpClient.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            // The response body is discarded, so callers only see the numeric status.
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
        }

        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // GetProperty throws KeyNotFoundException when a field is missing. A JSON null here would
        // pass through as null despite the null-forgiving operator.
        var accessToken = root.GetProperty("access_token").GetString()!;
        var refreshToken = root.GetProperty("refresh_token").GetString()!;
        var userId = root.GetProperty("user").GetProperty("id").GetString()!;

        return (userId, refreshToken, accessToken);
    }

    /// <summary>
    /// 리프레시 토큰으로 액세스 토큰을 갱신합니다.
    /// POST {serverUrl}/auth/v1/token?grant_type=refresh_token 을 호출합니다.
    /// 응답에 user 객체가 없을 경우 currentUserId를 유지합니다.
    /// </summary>
    public async Task<(string UserId, string RefreshToken, string AccessToken)> RefreshTokenAsync(
        string serverUrl, string anonKey, string oldRefreshToken, string currentUserId, CancellationToken ct = default)
    {
        var url = serverUrl.TrimEnd('/') + "/auth/v1/token?grant_type=refresh_token";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", anonKey);
        // The anonymous object serializes to a body with a single refresh_token property.
        var body = JsonSerializer.Serialize(new { refresh_token = oldRefreshToken });
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var res = await _httpClient.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
        }

        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        var accessToken = root.GetProperty("access_token").GetString()!;
        var refreshToken = root.GetProperty("refresh_token").GetString()!;
        // The user id starts as the caller's value and is replaced only when the response contains
        // a non-null user.id.
        var userId = currentUserId;

        if (root.TryGetProperty("user", out var userElement) &&
            userElement.TryGetProperty("id", out var idElement))
        {
            var idStr = idElement.GetString();
            if (idStr is not null)
            {
                userId = idStr;
            }
        }

        return (userId, refreshToken, accessToken);
    }

    /// <summary>
    /// POST rpc/request_pairing. 응답은 JSON 문자열로 된 연결 코드.
    /// </summary>
    public async Task<string> RequestPairingAsync(
        string serverUrl, string anonKey, string accessToken, CancellationToken ct = default)
    {
        var url = serverUrl.TrimEnd('/') + "/rest/v1/rpc/request_pairing";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", anonKey);
        // The RPC runs as the device's anonymous user, identified by the Bearer access token.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        using var res = await _httpClient.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
        }

        var raw = await res.Content.ReadAsStringAsync(ct);
        // The body is a JSON string literal, so the quoted value "ABC" deserializes to ABC. A JSON
        // null becomes empty and is rejected below, and a non-string value makes Deserialize throw
        // JsonException.
        var code = JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("연결 코드를 발급받지 못했습니다.");
        }

        return code;
    }

    /// <summary>
    /// GET devices?select=id,nickname&device_user_id=eq.{userId}
    /// 기기가 부모에 연결되어 있으면 (true, nickname), 아니면 (false, "")를 반환합니다.
    /// </summary>
    public async Task<(bool Linked, string Nickname)> CheckDeviceLinkedAsync(
        string serverUrl, string anonKey, string accessToken, string userId, CancellationToken ct = default)
    {
        // userId는 UUID 문자열. 특수 문자 없으나 방어적으로 escape한다.
        var url = serverUrl.TrimEnd('/') +
                  "/rest/v1/devices?select=id,nickname&device_user_id=eq." +
                  Uri.EscapeDataString(userId);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("apikey", anonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var res = await _httpClient.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
        }

        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // Any non-empty array counts as linked, and only the first row's nickname is used. A
        // non-array or empty response means not linked.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
        {
            var first = root[0];
            // A missing or null nickname becomes an empty string, which Run replaces with its
            // default label.
            var nickname = first.TryGetProperty("nickname", out var nickElement)
                ? nickElement.GetString() ?? string.Empty
                : string.Empty;
            return (true, nickname);
        }

        return (false, string.Empty);
    }
}
