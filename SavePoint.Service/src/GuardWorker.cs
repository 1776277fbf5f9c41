using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using SavePoint.Core;

namespace SavePoint.Service;

/// <summary>
/// 1초마다 잠금을 판정하고 지킨다: 믿을 수 있는 시계로 사용 시간을 세고, 원격 명령과 새 설정을 반영하고,
/// 게임별 제한을 적용하고, 상태를 모든 Agent에 알린다. 샘플은 활동 기억으로 묶어 주기적으로 저장한다.
/// </summary>
public sealed class GuardWorker : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    /// <summary>마지막 샘플이 이보다 오래되면 Agent(사용자)가 쉬는 것으로 본다.</summary>
    private const long ActiveSampleMs = 10_000;

    private readonly LocalStore _store;
    private readonly AgentHub _hub;
    private readonly SyncBridge _bridge;
    private readonly GuardOptions _options;
    private readonly ILogger<GuardWorker> _log;
    private readonly object _gate = new();
    private readonly ActivityAggregator _aggregator = new();
    private readonly List<ActivitySegment> _unsavedActivity = new();

    private Settings _settings = null!;
    private GameCatalog _catalog = null!;
    private HashSet<string> _seenPrograms = null!;
    private TrustedClock _clock = null!;
    private DayState _state = null!;
    private GraceState _grace = new(null, false, false);
    private (AgentSample Sample, string? GameId)? _lastSample;
    private long _lastTicks;
    private long _uncountedMs;
    private DateTimeOffset _lastFlush;
    private bool _wallTampered;

    public GuardWorker(LocalStore store, AgentHub hub, SyncBridge bridge, IOptions<GuardOptions> options, ILogger<GuardWorker> log)
    {
        _store = store;
        _hub = hub;
        _bridge = bridge;
        _options = options.Value;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _settings = _store.LoadSettings();
        _catalog = _store.LoadGameCatalog();
        _seenPrograms = _store.LoadSeenPrograms();
        _lastTicks = Environment.TickCount64;
        _clock = new TrustedClock(DateTimeOffset.Now, _lastTicks, _store.LastSavedAt());
        if (_clock.StartedTampered)
        {
            _log.LogWarning("PC 시계가 마지막 기록보다 뒤로 돌아가 있어 마지막 기록 시각부터 셉니다");
        }

        var now = _clock.Now(_lastTicks);
        var today = DateOnly.FromDateTime(now.DateTime);
        _state = _store.LoadState(today);
        _store.DeleteOldActivity(today);
        _lastFlush = now;
        _hub.MessageReceived += OnMessage;
        try
        {
            using var timer = new PeriodicTimer(Tick);
            do
            {
                await TickAsync();
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _hub.MessageReceived -= OnMessage;
            SaveActivity(flush: true);
        }
    }

    private void OnMessage(IpcMessage message)
    {
        switch (message)
        {
            case AgentSample sample:
                var gameId = GameIdOf(sample);
                lock (_gate)
                {
                    _lastSample = (sample, gameId);
                    _unsavedActivity.AddRange(_aggregator.Add(new ForegroundSample(sample.At, sample.ExeName, sample.WindowTitle, gameId)));
                    if (_seenPrograms.Add(sample.ExeName))
                    {
                        _store.SaveSeenPrograms(_seenPrograms);
                        _log.LogInformation("처음 보는 프로그램: {Exe}", sample.ExeName);
                        _bridge.EnqueueAlert("new_program", new { exe_name = sample.ExeName });
                    }
                }
                break;
            case AgentExtensionRequest request:
                _log.LogInformation("Agent가 {Minutes}분 연장을 요청했습니다", request.Minutes);
                _bridge.EnqueueAlert("extension_request", new { minutes = request.Minutes });
                break;
            case AgentHello hello:
                _log.LogInformation("Agent 인사: {User} (세션 {Session})", hello.UserName, hello.SessionId);
                break;
        }
    }

    private async Task TickAsync()
    {
        var ticks = Environment.TickCount64;
        var now = _clock.Now(ticks);
        var tampered = _clock.IsWallTampered(DateTimeOffset.Now, ticks);
        if (tampered && !_wallTampered)
        {
            _log.LogWarning("PC 시계가 바뀌었습니다. 믿을 수 있는 시계({Now})로 계속 셉니다", now);
        }
        _wallTampered = tampered;

        var today = DateOnly.FromDateTime(now.DateTime);
        if (_state.Date != today)
        {
            _state = DayState.ForDate(_state, today);
            _store.DeleteOldActivity(today);
            _log.LogInformation("새 날짜 {Date}: 오늘 기록을 새로 시작합니다", today);
        }

        ApplyCommands(now);
        if (_bridge.TakeSettingsChanged())
        {
            _settings = _store.LoadSettings();
            _log.LogInformation("새 설정을 적용했습니다");
        }

        (AgentSample Sample, string? GameId)? last;
        lock (_gate) last = _lastSample; // 샘플과 게임 ID가 한 쌍으로 읽히도록
        var active = last is not null && _hub.LastSampleTicksMs is { } sampleTicks && ticks - sampleTicks <= ActiveSampleMs;
        var gameId = active ? last!.Value.GameId : null;

        var decision = ScheduleEngine.Evaluate(_settings, _state, now);
        var grace = MatchGrace.Evaluate(_settings, decision, MatchGrace.IsLolInMatch(RunningExeNames()), now, _grace);
        _grace = grace.Next;
        var enforce = _store.IsPaired();
        var locked = enforce && decision.Locked && !grace.HoldLock;

        _uncountedMs = active && !locked ? _uncountedMs + (ticks - _lastTicks) : 0;
        _lastTicks = ticks;
        var seconds = (int)(_uncountedMs / 1000);
        if (seconds > 0)
        {
            _uncountedMs -= seconds * 1000L;
            var games = _state.GameUsedSeconds.ToDictionary(p => p.Key, p => p.Value);
            if (gameId is not null)
            {
                games[gameId] = games.GetValueOrDefault(gameId) + seconds;
            }
            _state = _state with { UsedSeconds = _state.UsedSeconds + seconds, GameUsedSeconds = games };
        }

        var remaining = decision.Remaining;
        var shortformBlocked = false;
        if (gameId is not null)
        {
            var game = GameLimitEngine.Evaluate(_settings, _state, gameId, now);
            remaining = game.Remaining ?? remaining;
            // 기기 잠금(DeviceLocked)은 잠금 화면이 맡는다 — 경기 유예 중인 게임을 끄지 않는다.
            if (!game.Allowed && enforce && game.Reason != GameBlockReason.DeviceLocked)
            {
                if (gameId == Shortform.GameId)
                {
                    shortformBlocked = true;
                }
                else
                {
                    EndProcess(last!.Value.Sample, gameId, game.Reason);
                }
            }
        }

        var rule = decision.RuleId is { } ruleId ? _settings.Rules.FirstOrDefault(r => r.Id == ruleId) : null;
        var upcoming = decision.Remaining is { } left ? ScheduleView.UpcomingLockRule(_settings, _state, now, left) : null;
        await _hub.BroadcastAsync(new ServiceState(
            locked,
            decision.Reason,
            remaining is { } r ? (int)r.TotalSeconds : null,
            now,
            NextUnlockAt: locked ? ScheduleView.NextUnlockAt(_settings, _state, now) : null,
            RuleName: rule?.Name,
            RuleKind: rule?.Kind,
            Today: ScheduleView.TodaySchedule(_settings, now),
            UpcomingName: upcoming?.Name,
            UpcomingKind: upcoming?.Kind,
            ShortformBlocked: shortformBlocked,
            Enforce: enforce,
            GraceRemainingSeconds: grace.GraceRemaining is { } g ? (int)g.TotalSeconds : null,
            NewMatchNearEnd: grace.NewMatchNearEnd));

        _store.SaveState(_state, now);
        if (now - _lastFlush >= TimeSpan.FromSeconds(_options.ActivityFlushSeconds))
        {
            SaveActivity(flush: false);
            _lastFlush = now;
        }
    }

    /// <summary>묶인 활동 기억 줄을 파일에 덧붙인다. flush면 지금 열려 있는 줄까지 닫는다(서비스 멈출 때).</summary>
    private void SaveActivity(bool flush)
    {
        lock (_gate)
        {
            if (flush)
            {
                _unsavedActivity.AddRange(_aggregator.Flush(_clock.Now(Environment.TickCount64)));
            }
            _store.AppendActivity(_unsavedActivity.ToList());
            _unsavedActivity.Clear();
        }
    }

    /// <summary>SyncWorker가 넘긴 원격 명령을 오늘 기록에 반영한다.</summary>
    private void ApplyCommands(DateTimeOffset now)
    {
        while (_bridge.TryDequeueCommand(out var command))
        {
            var minutes = command.Payload.ValueKind == JsonValueKind.Object
                          && command.Payload.TryGetProperty("minutes", out var m) && m.TryGetInt32(out var value)
                ? value
                : (int?)null;
            switch (command.Type)
            {
                case "lock":
                    _state = _state with { ForceLocked = true };
                    break;
                case "unlock":
                    _state = _state with { ForceLocked = false, UnlockUntil = minutes is { } n ? now.AddMinutes(n) : _state.UnlockUntil };
                    break;
                case "add_time":
                    _state = _state with { BonusSeconds = _state.BonusSeconds + (minutes ?? 0) * 60 };
                    break;
                default:
                    _log.LogWarning("알 수 없는 원격 명령은 건너뜁니다: {Type}", command.Type);
                    continue;
            }
            _log.LogInformation("원격 명령 적용: {Type} {Payload}", command.Type, command.Payload);
        }
    }

    /// <summary>샘플의 게임 ID: 숏폼 주소면 숏폼, 아니면 프로세스 식별 정보를 게임 목록과 맞춰 본다.</summary>
    private string? GameIdOf(AgentSample sample)
    {
        if (Shortform.IsShortformUrl(sample.Url))
        {
            return Shortform.GameId;
        }

        var identity = new ProcessIdentity(sample.ExeName, null, null, null);
        if (sample.ProcessId != 0)
        {
            try
            {
                using var process = Process.GetProcessById(sample.ProcessId);
                identity = ProcessIdentity.Of(process);
            }
            catch (ArgumentException)
            {
                // 이미 끝난 프로세스 — 샘플의 실행 파일 이름으로 본다.
            }
        }

        var info = new ProcessInfo(identity.ExeName, identity.Signer, sample.WindowTitle);
        return GameMatcher.MatchAny(_catalog, info, identity.OriginalFilename ?? "", identity.InternalName ?? "")?.GameId;
    }

    private static List<string> RunningExeNames()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try { names.Add(process.ProcessName + ".exe"); }
                catch (InvalidOperationException) { }
            }
        }
        return names;
    }

    private void EndProcess(AgentSample sample, string gameId, GameBlockReason reason)
    {
        if (sample.ProcessId == 0)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(sample.ProcessId);
            process.Kill();
            _log.LogWarning("게임 {Game}({Exe})을 끝냈습니다: {Reason}", gameId, sample.ExeName, reason);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // 이미 끝났거나 끝낼 수 없는 프로세스.
        }
    }
}
