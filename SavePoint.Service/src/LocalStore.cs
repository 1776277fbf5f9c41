using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SavePoint.Core;

namespace SavePoint.Service;

/// <summary>
///왜: 프로그램이 껐다 켜져도 기억해야 할 파일들(설정·오늘 기록·마지막 본 시각)을
///다루는 곳. 파일은 원자 쓰기로 저장해 중간에 끊겨도 온전한 파일이 남게 한다.
///기기 토큰·연결 정보 같은 민감한 파일은 관리자와 시스템 계정만 쓸 수 있는 폴더(<c>secure</c>)에 따로 둔다.
/// </summary>
public sealed class LocalStore
{
    static readonly JsonSerializerOptions StateOptions = new() { WriteIndented = true };

    readonly GuardOptions _options;
    readonly ILogger<LocalStore> _log;

    /// <summary>데이터 폴더(기본 <c>C:\ProgramData\SavePoint</c>, 개발 모드는 <c>%LOCALAPPDATA%\SavePoint-dev</c>).</summary>
    public string Directory { get; }

    public LocalStore(IOptions<GuardOptions> options, ILogger<LocalStore> log)
    {
        _log = log;
        _options = options.Value;
        var configured = _options.DataDirectory;
        Directory = !string.IsNullOrWhiteSpace(configured)
            ? configured!
            : _options.SafeMode
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SavePoint-dev")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SavePoint");
        System.IO.Directory.CreateDirectory(Directory);
    }

    string SettingsPath => Path.Combine(Directory, "settings.json");
    string StatePath => Path.Combine(Directory, "state.json");
    string LastSeenPath => Path.Combine(Directory, "last-seen.txt");
    string SeenPath => Path.Combine(Directory, "seen-programs.json");
    string ActivityDirectory => Path.Combine(Directory, "activity");

    /// <summary>민감 파일(기기 토큰·연결 정보)을 두는 폴더. SafeMode가 아니면 관리자/SYSTEM만 접근할 수 있게 ACL을 걸어 둔다.</summary>
    string SecureDirectory => Path.Combine(Directory, "secure");
    string DeviceTokenPath => Path.Combine(SecureDirectory, "device-token.json");
    string PairedPath => Path.Combine(SecureDirectory, "paired.json");
    string SyncStatePath => Path.Combine(Directory, "sync-state.json");

    /// <summary>활동 기억(이벤트 로그 대신 쓰는 자체 기록) 폴더 경로.</summary>
    public string ActivityPath => ActivityDirectory;

    // ------------------------------------------------------------------ 설정
    /// <summary>설정 파일을 읽는다. 파일이 없으면 아이 나이 기본값(초등 고학년)으로 만든다.</summary>
    public Settings LoadSettings()
    {
        if (!File.Exists(SettingsPath))
        {
            var initial = AgePresets.For(AgeGroup.Elementary456);
            WriteAtomic(SettingsPath, SettingsJson.Serialize(initial));
            _log.LogInformation("설정 파일이 없어 기본값(초등 고학년)으로 만들었습니다: {Path}", SettingsPath);
            return initial;
        }
        return SettingsJson.Deserialize(File.ReadAllText(SettingsPath));
    }

    // ------------------------------------------------------------------ 게임 목록
    /// <summary>게임 목록(<c>games.json</c>)을 읽는다. 먼저 데이터 폴더를 보고, 없으면 프로그램 설치 폴더(<c>AppContext.BaseDirectory</c>)를 본다 — 실행 파일 옆에 둔 파일을 그대로 쓸 수 있게. 읽을 수 없으면 빈 목록(게임별 제한 없이 전체 시간만 적용됨)으로 돌아간다.</summary>
    public GameCatalog LoadGameCatalog()
    {
        var sitePath = Path.Combine(Directory, "games.json");
        var source = File.Exists(sitePath) ? sitePath : Path.Combine(AppContext.BaseDirectory, "games.json");
        try
        {
            var catalog = GameCatalog.FromJson(File.ReadAllText(source));
            _log.LogInformation("게임 목록 {Count}개: {Path}", catalog.Entries.Count, source);
            return catalog;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _log.LogError(ex, "게임 목록을 읽지 못했습니다. 게임별 제한 없이 동작합니다: {Path}", source);
            return new GameCatalog(Array.Empty<GameEntry>());
        }
    }

    // ------------------------------------------------------------------ 하루 기록
    /// <summary>오늘 기록을 읽는다. 없거나 망가졌으면 새로 만든다.</summary>
    public DayState LoadState(DateOnly today)
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var loaded = JsonSerializer.Deserialize<DayState>(File.ReadAllText(StatePath), StateOptions);
                if (loaded is not null)
                    return DayState.ForDate(
                        loaded with { GameUsedSeconds = loaded.GameUsedSeconds ?? new Dictionary<string, int>() },
                        today);
            }
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "상태 파일이 망가져 새로 시작합니다");
        }
        return DayState.ForDate(today);
    }

    /// <summary>상태와 마지막 본 시각을 (원자 쓰기로)저장한다. <c>trustedNow</c>는 인증된 시각.</summary>
    public void SaveState(DayState state, DateTimeOffset trustedNow)
    {
        WriteAtomic(StatePath, JsonSerializer.Serialize(state, StateOptions));
        WriteAtomic(LastSeenPath, trustedNow.ToString("O"));
    }

    /// <summary>서비스가 마지막으로 돌아간 시각(없으면 null) — "꺼져 있었던 시간" 계산에 씀.</summary>
    public DateTimeOffset? LastSavedAt()
    {
        if (!File.Exists(LastSeenPath)) return null;
        return DateTimeOffset.TryParse(File.ReadAllText(LastSeenPath), out var t) ? t : null;
    }

    /// <summary>이미 본 프로그램 목록을 읽는다. 파일이 없거나 망가졌으면 빈 목록.</summary>
    public HashSet<string> LoadSeenPrograms()
    {
        try
        {
            if (File.Exists(SeenPath))
                return JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(SeenPath)) ?? new HashSet<string>();
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "처음 보는 프로그램 목록이 망가져 새로 시작합니다");
        }
        return new HashSet<string>();
    }

    /// <summary>이미 본 프로그램 목록을 저장한다(원자 쓰기).</summary>
    public void SaveSeenPrograms(HashSet<string> seen)
        => WriteAtomic(SeenPath, JsonSerializer.Serialize(seen));

    /// <summary>활동 기억을 날짜별 파일(<c>yyyy-MM-dd.jsonl</c>)에 한 줄씩 덧붙인다.</summary>
    public void AppendActivity(IReadOnlyList<ActivitySegment> segments)
    {
        if (segments is null || segments.Count == 0) return;
        System.IO.Directory.CreateDirectory(ActivityDirectory);
        foreach (var group in segments.GroupBy(s => DateOnly.FromDateTime(s.Start.DateTime)))
        {
            var file = Path.Combine(ActivityDirectory, $"{group.Key:yyyy-MM-dd}.jsonl");
            var lines = group.Select(s => JsonSerializer.Serialize(s));
            File.AppendAllLines(file, lines);
        }
    }

    /// <summary>오래된 활동 기억 파일을 없앤다(보관 기간을 넘긴 것).</summary>
    public void DeleteOldActivity(DateOnly today, int keepDays = 30)
    {
        if (!System.IO.Directory.Exists(ActivityDirectory)) return;
        var cutoff = today.AddDays(-keepDays);
        foreach (var file in System.IO.Directory.EnumerateFiles(ActivityDirectory, "*.jsonl"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (DateOnly.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out var day) && day < cutoff)
            {
                try { File.Delete(file); _log.LogInformation("오래된 활동 기록 삭제: {Path}", file); }
                catch (IOException ex) { _log.LogWarning(ex, "활동 기록 삭제 실패: {Path}", file); }
            }
        }
    }

    // ------------------------------------------------------------------ 원격 동기화
    /// <summary>설정 파일 내용을 원문 JSON 그대로 저장한다.</summary>
    public void SaveSettingsRaw(string json) => WriteAtomic(SettingsPath, json);

    /// <summary>기기 토큰을 읽는다. 없거나 망가졌으면 null.</summary>
    public DeviceToken? LoadDeviceToken()
    {
        try
        {
            if (File.Exists(DeviceTokenPath))
                return JsonSerializer.Deserialize<DeviceToken>(File.ReadAllText(DeviceTokenPath), StateOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _log.LogWarning(ex, "기기 토큰 파일을 읽지 못했습니다");
        }
        return null;
    }

    /// <summary>기기 토큰을 (ACL 강화된 폴더에) 저장한다.</summary>
    public void SaveDeviceToken(DeviceToken token)
    {
        EnsureSecureDirectory();
        WriteAtomic(DeviceTokenPath, JsonSerializer.Serialize(token, StateOptions));
    }

    /// <summary>기기가 연결돼 있는지(<c>paired.json</c> 존재 여부).</summary>
    public bool IsPaired() => File.Exists(PairedPath);

    /// <summary>연결 정보를 읽는다. 없거나 망가졌으면 null.</summary>
    public PairedInfo? LoadPairedInfo()
    {
        try
        {
            if (File.Exists(PairedPath))
                return JsonSerializer.Deserialize<PairedInfo>(File.ReadAllText(PairedPath), StateOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _log.LogWarning(ex, "연결 정보(paired.json)를 읽지 못했습니다");
        }
        return null;
    }

    /// <summary>연결 정보를 (ACL 강화된 폴더에) 저장한다.</summary>
    public void SavePairedInfo(PairedInfo info)
    {
        EnsureSecureDirectory();
        WriteAtomic(PairedPath, JsonSerializer.Serialize(info, StateOptions));
    }

    /// <summary>연결 정보를 지운다(강제 해제).</summary>
    public void DeletePairedInfo()
    {
        try
        {
            if (File.Exists(PairedPath))
            {
                File.Delete(PairedPath);
                _log.LogInformation("연결 정보(paired.json)를 삭제했습니다");
            }
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "연결 정보(paired.json) 삭제 실패");
        }
    }

    /// <summary>secure 폴더를 만들고, SafeMode가 아니면 관리자/SYSTEM만 접근할 수 있도록 ACL을 건다.</summary>
    void EnsureSecureDirectory()
    {
        var dir = System.IO.Directory.CreateDirectory(SecureDirectory);
        // 부모에서 이어받은 권한을 끊고, SYSTEM/Administrators에만 하위로 상속되는 전체 권한을 건다. SafeMode면 ACL을 건너뛴다.
        if (_options.SafeMode) return;
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                inherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        dir.SetAccessControl(security);
    }

    /// <summary>동기화 상태를 읽는다. 없거나 망가졌으면 모두 모름(null/0)으로 시작 —
    ///첫 실행에서 지나간 원격 명령이 다시 실행되지 않도록.</summary>
    public SyncState LoadSyncState()
    {
        try
        {
            if (File.Exists(SyncStatePath))
                return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(SyncStatePath), StateOptions)
                       ?? new SyncState(null, new List<string>(), null, 0);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _log.LogWarning(ex, "동기화 상태 파일을 읽지 못해 새로 시작합니다");
        }
        return new SyncState(null, new List<string>(), null, 0);
    }

    /// <summary>동기화 상태를 저장한다(원자 쓰기).</summary>
    public void SaveSyncState(SyncState state) => WriteAtomic(SyncStatePath, JsonSerializer.Serialize(state, StateOptions));

    /// <summary>임시 파일에 쓴 뒤 이름을 바꿔 덮어쓴다 — 중간에 전기가 나가도 내용이 온전한 파일이 남는다.</summary>
    static void WriteAtomic(string path, string content)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }
}
