namespace SavePoint.Service;

public sealed class GuardOptions
{
    public string? DataDirectory { get; set; }

    /// <summary>
    /// true면 Agent를 자동으로 띄우지 않고, 연결한 프로그램의 실행 파일 경로도 검사하지 않는다.
    /// </summary>
    public bool SafeMode { get; set; } = true;

    public int ActivityFlushSeconds { get; set; } = 300;

    public string ServerUrl { get; set; } = "";

    public string ServerAnonKey { get; set; } = "";

    public string ParentAppUrl { get; set; } = "";
}
