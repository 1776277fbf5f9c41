namespace SavePoint.Service;

/// <summary>서버가 이 PC를 연결해 둔 기기 한 줄(<c>paired.json</c>).</summary>
public record PairedInfo(string DeviceId, string Nickname);
