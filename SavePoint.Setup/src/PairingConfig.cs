using System.IO;
using System.Text.Json;

namespace SavePoint.Setup;

/// <summary>
/// ParentAppUrl 우선순위 2단계:
/// 1. CLI 인자 --parent-url 값 (override)
/// 2. appsettings.json SavePoint.ParentAppUrl
///
/// 참고: ServerAnonKey는 Supabase 앱 공개 키(anon key, 서비스 롤 키 아님).
/// appsettings.json에서 읽는다.
/// </summary>
public record PairingConfig(
    string ServerUrl,
    string ServerAnonKey,
    string ParentAppUrl)
{
    /// <summary>ServerUrl과 ServerAnonKey가 모두 유효한지 확인합니다.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(ServerAnonKey);

    /// <summary>
    /// appsettings.json의 SavePoint 섹션에서 ServerUrl과 ServerAnonKey를 읽습니다.
    /// 기본 경로는 %ProgramFiles%\SavePoint\appsettings.json.
    /// </summary>
    /// <param name="parentUrlOverride">CLI 인자 --parent-url 값. null이면 고려하지 않음.</param>
    /// <param name="appSettingsPath">테스트용 설정 파일 경로 override.</param>
    /// <returns>로드 실패 시 null, ServerUrl/ServerAnonKey가 공백이면 null.</returns>
    public static PairingConfig? Load(string? parentUrlOverride = null, string? appSettingsPath = null)
    {
        var settingsPath = appSettingsPath
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "SavePoint",
                "appsettings.json");

        if (!File.Exists(settingsPath))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            if (doc.RootElement.TryGetProperty("SavePoint", out var savePoint))
            {
                var serverUrl = savePoint.TryGetProperty("ServerUrl", out var su) ? su.GetString() ?? "" : "";
                var serverAnonKey = savePoint.TryGetProperty("ServerAnonKey", out var sa) ? sa.GetString() ?? "" : "";
                var parentAppUrl = string.IsNullOrWhiteSpace(parentUrlOverride)
                    ? (savePoint.TryGetProperty("ParentAppUrl", out var pa) ? pa.GetString() ?? "" : "")
                    : parentUrlOverride;

                var config = new PairingConfig(serverUrl.Trim(), serverAnonKey.Trim(), parentAppUrl.Trim());
                return config.IsValid ? config : null;
            }
        }
        catch (Exception)
        {
            // 파싱 오류는 config 없음으로 간주하고 null 반환
        }

        return null;
    }
}
