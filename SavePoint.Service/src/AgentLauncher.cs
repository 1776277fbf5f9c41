/*
 * Every second while SafeMode is off, lists the active non-console Windows sessions and starts the
 * Agent executable in each session that has no verified Agent connection in AgentHub. A
 * per-session timestamp blocks another launch within four seconds, giving a freshly started Agent
 * time to connect before the next check. A launch borrows the session user's token and environment
 * block and creates the process on that user's interactive desktop. A failure is logged for that
 * session and the loop continues.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;

namespace SavePoint.Service;

/// <summary>
/// Agent가 없는 활성 사용자 세션에 Agent를 띄운다.
/// 방금 띄운 세션은 일정 시간 안에 다시 띄우지 않는다(레이스). SafeMode에서는 아예 안 한다.
/// </summary>
public sealed class AgentLauncher : BackgroundService
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Example: a launch happens at t=0; the ticks at 1, 2 and 3 s are under 4 s and skip; at 4 s
    /// the gap is no longer below Cooldown, so another launch is tried if still no Agent is
    /// connected.
    /// </summary>
    private static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(4);

    private readonly AgentHub _hub;
    private readonly GuardOptions _options;
    private readonly ILogger<AgentLauncher> _log;
    /// <summary>
    /// Read and written only inside the ExecuteAsync loop, keyed by session id.
    /// </summary>
    private readonly Dictionary<uint, DateTimeOffset> _lastLaunch = new();

    public AgentLauncher(AgentHub hub, IOptions<GuardOptions> options, ILogger<AgentLauncher> log)
    {
        _hub = hub;
        _options = options.Value;
        _log = log;
    }

    /// <summary>
    /// VerifyClient compares connecting processes against this same path.
    /// </summary>
    public static string AgentPath => Path.Combine(AppContext.BaseDirectory, "SavePoint.Agent.exe");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // In SafeMode the launcher stops at once and never starts an Agent.
        if (_options.SafeMode) return;
        using var timer = new PeriodicTimer(CheckEvery);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            foreach (uint session in ActiveUserSessions())
            {
                if (_hub.HasAgentInSession((int)session)) continue;
                if (_lastLaunch.TryGetValue(session, out var last) && DateTimeOffset.Now - last < Cooldown) continue;
                // Stamped before the attempt, so a failed launch also waits out the cooldown
                // before it is retried.
                _lastLaunch[session] = DateTimeOffset.Now;
                try
                {
                    LaunchInSession(session, AgentPath);
                    _log.LogInformation("세션 {Session}에 Agent를 띄웠습니다", session);
                }
                catch (Win32Exception ex)
                {
                    _log.LogWarning("Agent 띄우기 실패 (세션 {Session}): {Error}", session, ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Returns only sessions in state 0 (WTSActive) other than session 0. If enumeration fails, the
    /// list is empty.
    /// </summary>
    private static List<uint> ActiveUserSessions()
    {
        var sessions = new List<uint>();
        // IntPtr.Zero selects the local server; reserved 0 and version 1 are what the call
        // expects. On failure nothing was allocated, so nothing is freed.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr info, out int count)) return sessions;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                // The structures sit back to back in the returned buffer, so entry i starts at
                // info + i * size.
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * size);
                if (s.State == 0 /* WTSActive */ && s.SessionId != 0)
                    sessions.Add(s.SessionId);
            }
        }
        finally { WTSFreeMemory(info); }
        return sessions;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmd, IntPtr procAttr, IntPtr threadAttr,
        bool inherit, uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    /// <summary>
    /// Field order follows the native session info layout; the station name is marshalled from a
    /// string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO { public uint SessionId; public string? WinStationName; public int State; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    /// <summary>대상 세션의 사용자 토큰과 환경 블록으로 그 세션에 프로세스를 띄운다.</summary>
    private static void LaunchInSession(uint session, string exePath)
    {
        // The returned token belongs to the user logged on to that session; the finally block
        // closes it.
        if (!WTSQueryUserToken(session, out IntPtr token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        IntPtr env = IntPtr.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out env, token, false))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // cb must carry the struct size. lpDesktop selects the interactive window station and
            // default desktop of the target session.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // Quoted so that a path containing spaces is read as a single program path.
            string cmd = "\"" + exePath + "\"";
            // The environment block is Unicode, so CREATE_UNICODE_ENVIRONMENT must be set. The
            // working directory is the Agent's own folder.
            if (!CreateProcessAsUser(token, null, cmd, IntPtr.Zero, IntPtr.Zero, false,
                    0x00000400 /* CREATE_UNICODE_ENVIRONMENT */, env, Path.GetDirectoryName(exePath), ref si, out PROCESS_INFORMATION pi))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Both handles are closed right away; the launcher never waits on or tracks the
            // started process.
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
        }
        finally
        {
            // The environment block is destroyed only if it was created; the token is always
            // closed, even when a step above threw.
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            CloseHandle(token);
        }
    }
}
