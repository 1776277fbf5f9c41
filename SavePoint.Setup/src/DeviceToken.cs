namespace SavePoint.Setup;

/// <summary>
/// device_user_id 의 refresh token (보안 디렉터리에 JSON으로 저장됨)
/// </summary>
public record DeviceToken(string UserId, string RefreshToken);
