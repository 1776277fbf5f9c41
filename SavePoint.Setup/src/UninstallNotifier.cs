/*
 * Reads the saved device token and pairing config, then makes three HTTP calls in a fixed order:
 * it swaps the refresh token for an access token, looks up this device's id by user id, and posts
 * an "uninstall_try" alert. Each step needs the result of the one before it. A missing file,
 * invalid config, non-success status or empty value returns false early. The outer catch turns any
 * exception into a console notice and false, so callers never see a throw.
 */
using System.Net.Http.Headers;

namespace SavePoint.Setup;

/// <summary>
/// 이 PC에서 프로그램이 강제 제거(uninstall)되려 할 때 페어링된 부모님께 즉시 경고 이력을 서버로 전송합니다.
/// </summary>
public static class UninstallNotifier
{
    /// <summary>
    /// 페어링 정보가 유효한 경우 "uninstall_try" 이력을 서버에 전송합니다. 실패해도 예외를 던지지 않습니다.
    /// </summary>
    public static async Task<bool> SendUninstallAlertAsync(
        HttpClient? httpClient = null,
        string? dataDir = null,
        string? appSettingsPath = null,
        TimeSpan? timeout = null)
    {
        try
        {
            var resolvedDataDir = dataDir
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SavePoint");
            // The token file is read from <dataDir>\secure\device-token.json, where dataDir
            // defaults to CommonApplicationData\SavePoint.
            var tokenPath = Path.Combine(resolvedDataDir, "secure", "device-token.json");

            if (!File.Exists(tokenPath))
            {
                return false;
            }

            var tokenJson = File.ReadAllText(tokenPath);
            DeviceToken? token;
            // Malformed token JSON returns false here without reaching the outer catch, so nothing
            // is printed.
            try
            {
                token = System.Text.Json.JsonSerializer.Deserialize<DeviceToken>(tokenJson);
            }
            catch
            {
                return false;
            }

            // Both values are required: the user id filters the device lookup and the refresh
            // token drives the token exchange.
            if (token is null || string.IsNullOrWhiteSpace(token.UserId) || string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                return false;
            }

            var config = PairingConfig.Load(null, appSettingsPath);
            if (config is null || !config.IsValid)
            {
                return false;
            }

            // One CancellationTokenSource covers all three requests, so the default 5 seconds is a
            // total budget shared by the whole sequence, not a limit per request.
            var reqTimeout = timeout ?? TimeSpan.FromSeconds(5);
            using var cts = new CancellationTokenSource(reqTimeout);
            // Only a client created here is disposed; a client the caller passes in stays open for
            // the caller.
            using var ownedClient = httpClient is null ? new HttpClient { Timeout = reqTimeout } : null;
            var client = httpClient ?? ownedClient!;

            // 1. 리프레시 토큰으로 액세스 토큰 획득
            var tokenUrl = config.ServerUrl.TrimEnd('/') + "/auth/v1/token?grant_type=refresh_token";
            using var tokenReq = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
            tokenReq.Headers.Add("apikey", config.ServerAnonKey);
            tokenReq.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { refresh_token = token.RefreshToken }),
                System.Text.Encoding.UTF8,
                "application/json");

            using var tokenRes = await client.SendAsync(tokenReq, cts.Token);
            if (!tokenRes.IsSuccessStatusCode)
            {
                return false;
            }

            var tokenResBody = await tokenRes.Content.ReadAsStringAsync(cts.Token);
            using var tokenDoc = System.Text.Json.JsonDocument.Parse(tokenResBody);
            // If "access_token" is absent, GetProperty throws, and the outer catch turns that into
            // false.
            var accessToken = tokenDoc.RootElement.GetProperty("access_token").GetString();

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }

            // 서버가 리프레시 토큰을 새로 바꿔 주므로 저장해 둔다 — 옛 토큰은 더는 쓸 수 없다.
            Pairing.SaveDeviceToken(resolvedDataDir, new DeviceToken(token.UserId, tokenDoc.RootElement.GetProperty("refresh_token").GetString()!));

            // 2. 내 단말기 ID (device-id) 조회
            var devUrl = config.ServerUrl.TrimEnd('/') + "/rest/v1/devices?select=id&device_user_id=eq." + Uri.EscapeDataString(token.UserId);
            // The rotated refresh token is already on disk by this point, so a failure in a later
            // step still keeps the usable new token.
            using var devReq = new HttpRequestMessage(HttpMethod.Get, devUrl);
            devReq.Headers.Add("apikey", config.ServerAnonKey);
            devReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var devRes = await client.SendAsync(devReq, cts.Token);
            if (!devRes.IsSuccessStatusCode)
            {
                return false;
            }

            var devResBody = await devRes.Content.ReadAsStringAsync(cts.Token);
            using var devDoc = System.Text.Json.JsonDocument.Parse(devResBody);
            // A non-array or empty result means no device row matches this user; if several rows
            // come back, the first one is used.
            if (devDoc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array || devDoc.RootElement.GetArrayLength() == 0)
            {
                return false;
            }

            var deviceId = devDoc.RootElement[0].GetProperty("id").GetString();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return false;
            }

            // 3. 강제 삭제 시도 경고 이력 전송
            var alertUrl = config.ServerUrl.TrimEnd('/') + "/rest/v1/alerts";
            using var alertReq = new HttpRequestMessage(HttpMethod.Post, alertUrl);
            alertReq.Headers.Add("apikey", config.ServerAnonKey);
            alertReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // "return=minimal" asks the server to leave the created row out of the response, since
            // only the status code is checked.
            alertReq.Headers.Add("Prefer", "return=minimal");
            alertReq.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    device_id = deviceId,
                    event_type = "uninstall_try",
                    payload = new { }
                }),
                System.Text.Encoding.UTF8,
                "application/json");

            using var alertRes = await client.SendAsync(alertReq, cts.Token);
            // The result reflects only the alert POST, because every earlier failure has already
            // returned.
            return alertRes.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // This also catches timeouts from the shared cancellation token and JSON parse errors
            // in the server responses.
            Console.WriteLine("[안내] 삭제 시도 알림 전송 생략: " + ex.Message);
            return false;
        }
    }
}
