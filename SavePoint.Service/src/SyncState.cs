namespace SavePoint.Service;

/// <summary>왜: 재시작해도 같은 원격 명령을 다시 처리하지 않고, 활동 기억 파일을 어디까지 보냈는지 이어가려고 저장하는 작은 상태 파일의 내용물. 무엇이 "새 명령"인지 아직 모르는 첫 실행은 이미 지나간 명령을 다시 돌려서는 안 되므로, 그 판단을 할 수 없는 표시(null/0)가 첫 값이 된다.</summary>
public record SyncState
{
    /// <summary>마지막으로 받은(또는 보낸) 설정 `updated_at` ISO 문자열. null = 아직 모름.</summary>
    public string? LastSettingsUpdatedAt { get; set; }

    /// <summary>이미 처리한 원격 명령들의 ID. 중복 처리를 막기 위해 최근 200개만 남긴다.</summary>
    public List<string> ProcessedCommandIds { get; set; } = new();

    /// <summary>지금 보내는 중이던 활동 기억 파일 이름(yyyy-MM-dd.jsonl).
    ///<c>null</c>이면 아직 보낸 적 없음.</summary>
    public string? ActivityUploadFile { get; set; }

    /// <summary><see cref="ActivityUploadFile"/>에서 어디까지 실제로 보냈는지(줄 번호, 0부터).</summary>
    public int ActivityUploadLine { get; set; }

    public SyncState() { }

    public SyncState(
        string? lastSettingsUpdatedAt,
        List<string> processedCommandIds,
        string? activityUploadFile,
        int activityUploadLine)
    {
        LastSettingsUpdatedAt = lastSettingsUpdatedAt;
        ProcessedCommandIds = processedCommandIds ?? new List<string>();
        ActivityUploadFile = activityUploadFile;
        ActivityUploadLine = activityUploadLine;
    }

    /// <summary>명령 ID를 처리 완료로 표시한다(중복 방지). 오래된 것부터 없애 목록이
    ///무한히 커지지 않게 한다.</summary>
    public void AddProcessedCommand(string id)
    {
        ProcessedCommandIds ??= new List<string>();
        if (ProcessedCommandIds.Contains(id)) return;
        ProcessedCommandIds.Add(id);
        if (ProcessedCommandIds.Count > 200)
            ProcessedCommandIds.RemoveRange(0, ProcessedCommandIds.Count - 200);
    }
}
