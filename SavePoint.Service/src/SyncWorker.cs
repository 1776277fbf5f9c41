using System.Text.Json;
using SavePoint.Core;

namespace SavePoint.Service;

/// <summary>
/// 30초마다 서버와 맞춘다: 토큰 갱신 → 연결 확인 → 설정 → 원격 명령 → 알림 → 활동 기억 올리기.
/// 한 번 실패하면 경고만 남기고 다음 차례에 다시 한다.
/// </summary>
public sealed class SyncWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ServerClient _server;
    private readonly LocalStore _store;
    private readonly SyncBridge _bridge;
    private readonly ILogger<SyncWorker> _log;

    public SyncWorker(ServerClient server, LocalStore store, SyncBridge bridge, ILogger<SyncWorker> log)
    {
        _server = server;
        _store = store;
        _bridge = bridge;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_server.IsConfigured)
        {
            _log.LogInformation("서버 설정(ServerUrl/ServerAnonKey)이 없어 동기화하지 않습니다");
            return;
        }

        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                await SyncOnceAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or KeyNotFoundException
                                           || (ex is TaskCanceledException && !stoppingToken.IsCancellationRequested))
            {
                _log.LogWarning("서버 동기화 실패, 다음에 다시 합니다: {Error}", ex.Message);
            }
        }
        while (await WaitAsync(timer, stoppingToken));
    }

    private static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>동기화 한 차례.</summary>
    public async Task SyncOnceAsync(CancellationToken ct = default)
    {
        var token = _store.LoadDeviceToken();
        if (token is null)
        {
            return; // 아직 Setup으로 폰 연결을 하지 않았다.
        }

        var (userId, refreshToken, accessToken) = await _server.RefreshTokenAsync(token, ct);
        _store.SaveDeviceToken(new DeviceToken(userId, refreshToken));

        var device = await _server.GetDeviceAsync(accessToken, userId, ct);
        if (device is null)
        {
            if (_store.IsPaired())
            {
                _log.LogWarning("부모님이 연결을 해제했습니다");
                _store.DeletePairedInfo();
            }
            return;
        }

        if (!_store.IsPaired())
        {
            _log.LogInformation("부모님 폰과 연결됐습니다: {Nickname}", device.Nickname);
        }
        _store.SavePairedInfo(device);

        var sync = _store.LoadSyncState();
        // 처음 동기화하는 상태는 무엇이 새 명령인지 모른다 — 지나간 명령은 처리한 것으로만 표시한다.
        var firstSync = sync.LastSettingsUpdatedAt is null && sync.ProcessedCommandIds.Count == 0;

        var remote = await _server.GetSettingsAsync(accessToken, device.DeviceId, ct);
        if (remote is null)
        {
            sync.LastSettingsUpdatedAt = await _server.PushSettingsAsync(
                accessToken, device.DeviceId, SettingsJson.Serialize(_store.LoadSettings()), ct);
            _log.LogInformation("서버에 설정이 없어 이 PC의 설정을 올렸습니다");
        }
        else if (remote.Value.UpdatedAt != sync.LastSettingsUpdatedAt)
        {
            _store.SaveSettingsRaw(remote.Value.SettingsJson);
            sync.LastSettingsUpdatedAt = remote.Value.UpdatedAt;
            _bridge.SignalSettingsChanged();
            _log.LogInformation("서버에서 새 설정을 받았습니다 ({UpdatedAt})", remote.Value.UpdatedAt);
        }

        foreach (var command in await _server.GetCommandsAsync(accessToken, device.DeviceId, ct))
        {
            if (sync.ProcessedCommandIds.Contains(command.Id))
            {
                continue;
            }

            if (!firstSync)
            {
                _bridge.EnqueueCommand(command);
            }
            sync.AddProcessedCommand(command.Id);
        }
        _store.SaveSyncState(sync);

        while (_bridge.TryPeekAlert(out var alert))
        {
            await _server.SendAlertAsync(accessToken, device.DeviceId, alert.EventType, alert.Payload, ct);
            _bridge.TryDequeueAlert(out _);
        }

        await UploadActivityAsync(sync, accessToken, device.DeviceId, ct);
    }

    /// <summary>활동 기억 파일을 날짜 순으로, 보낸 자리 다음 줄부터 올린다. 서버가 받은 뒤에만 자리를 옮긴다.</summary>
    private async Task UploadActivityAsync(SyncState sync, string accessToken, string deviceId, CancellationToken ct)
    {
        if (!Directory.Exists(_store.ActivityPath))
        {
            return;
        }

        var files = Directory.EnumerateFiles(_store.ActivityPath, "*.jsonl")
            .Select(Path.GetFileName)
            .Where(name => sync.ActivityUploadFile is null || string.CompareOrdinal(name, sync.ActivityUploadFile) >= 0)
            .OrderBy(name => name, StringComparer.Ordinal);
        foreach (var name in files)
        {
            var lines = File.ReadAllLines(Path.Combine(_store.ActivityPath, name!));
            var from = name == sync.ActivityUploadFile ? sync.ActivityUploadLine : 0;
            if (lines.Length <= from)
            {
                continue;
            }

            var segments = lines.Skip(from).Select(line => JsonSerializer.Deserialize<ActivitySegment>(line)!).ToList();
            await _server.UploadActivityAsync(accessToken, deviceId, segments, ct);
            sync.ActivityUploadFile = name;
            sync.ActivityUploadLine = lines.Length;
            _store.SaveSyncState(sync);
        }
    }
}
