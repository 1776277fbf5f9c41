using System.Collections.Concurrent;

namespace SavePoint.Service;

/// <summary>
/// 두 작업자 사이의 전달 창구. SyncWorker가 받은 원격 명령과 "설정 바뀜" 신호를 GuardWorker에 넘기고,
/// GuardWorker가 만든 알림(event_type, payload)을 SyncWorker에 넘긴다. 스레드 안전하며 그 이상은 하지 않는다.
/// </summary>
public sealed class SyncBridge
{
    private readonly ConcurrentQueue<RemoteCommandDto> _commands = new();
    private readonly ConcurrentQueue<(string EventType, object Payload)> _alerts = new();
    private int _settingsChanged;

    public void EnqueueCommand(RemoteCommandDto command) => _commands.Enqueue(command);

    public bool TryDequeueCommand(out RemoteCommandDto command) => _commands.TryDequeue(out command!);

    public void SignalSettingsChanged() => Interlocked.Exchange(ref _settingsChanged, 1);

    /// <summary>신호가 있었으면 true를 돌려주고 신호를 지운다.</summary>
    public bool TakeSettingsChanged() => Interlocked.Exchange(ref _settingsChanged, 0) == 1;

    public void EnqueueAlert(string eventType, object payload) => _alerts.Enqueue((eventType, payload));

    /// <summary>보낼 알림을 꺼내지 않고 본다 — 보내기에 성공한 뒤에 <see cref="TryDequeueAlert"/>로 꺼낸다.</summary>
    public bool TryPeekAlert(out (string EventType, object Payload) alert) => _alerts.TryPeek(out alert);

    public bool TryDequeueAlert(out (string EventType, object Payload) alert) => _alerts.TryDequeue(out alert);
}
