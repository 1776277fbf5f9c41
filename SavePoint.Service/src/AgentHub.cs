/*
 * Runs a named-pipe server that accepts one connection per loop pass, hands each connected pipe to
 * its own background task, and checks the client process before reading anything from it. Accepted
 * clients get a numeric id, and their writer and Windows session are kept in two concurrent maps
 * keyed by that id. AgentLauncher reads these maps through HasAgentInSession, and BroadcastAsync
 * writes to every stored writer. Each incoming line is parsed into an IpcMessage; samples also
 * update LastSample and LastSampleTicksMs before MessageReceived fires.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Options;
using SavePoint.Core;

namespace SavePoint.Service;

/// <summary>
/// Agent IPC 서버. NamedPipe "SavePoint" — 관리자는 전체 권한, 인증된 사용자는 읽기/쓰기.
/// 메시지는 IpcJson으로 한 줄씩. 샘플/상태 수신은 MessageReceived를 올리고,
/// 서버→Agent 데이터 공유는 BroadcastAsync.
/// </summary>
public sealed class AgentHub : BackgroundService
{
    private readonly ILogger<AgentHub> _log;
    private readonly GuardOptions _options;
    /// <summary>
    /// Entries are added only after VerifyClient accepts the client, so BroadcastAsync writes only
    /// to verified connections.
    /// </summary>
    private readonly ConcurrentDictionary<int, StreamWriter> _clients = new();
    /// <summary>
    /// Session id per connection id, added together with the writer and removed with it when the
    /// serve loop ends.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _clientSessions = new();
    /// <summary>
    /// Incremented with Interlocked before use, so the first connection gets id 1 and concurrent
    /// accepts cannot share an id.
    /// </summary>
    private int _nextId;

    /// <summary>
    /// Raised on the reading task of the client that sent the message, so handlers for different
    /// clients can run at the same time.
    /// </summary>
    public event Action<IpcMessage>? MessageReceived;

    /// <summary>마지막 샘플 수신 시각(Environment.TickCount64 밀리초). null이면 아직 한 번도 없음.</summary>
    public long? LastSampleTicksMs { get; private set; }

    /// <summary>마지막으로 받은 Agent 샘플.</summary>
    public AgentSample? LastSample { get; private set; }

    public AgentHub(ILogger<AgentHub> log, IOptions<GuardOptions> options)
    {
        _log = log;
        _options = options.Value;
    }

    public bool HasAgentInSession(int sessionId) => _clientSessions.Values.Contains(sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);

    /// <summary>
    /// On Windows the client pid comes from the pipe handle. In SafeMode any process is accepted;
    /// otherwise its main module path must equal AgentPath after full-path normalization, compared
    /// case-insensitively. A process that has exited or cannot be inspected yields (false, -1).
    /// </summary>
    private (bool valid, int session) VerifyClient(NamedPipeServerStream pipe)
    {
        // Off Windows the client cannot be identified, so acceptance follows SafeMode and the
        // session is reported as 0.
        if (!OperatingSystem.IsWindows()) return (_options.SafeMode, 0);
        uint pid;
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid))
            return (false, -1);
        try
        {
            using Process p = Process.GetProcessById((int)pid);
            if (_options.SafeMode) return (true, p.SessionId);
            string? path = p.MainModule?.FileName;
            return (path != null && string.Equals(
                Path.GetFullPath(path), Path.GetFullPath(AgentLauncher.AgentPath), StringComparison.OrdinalIgnoreCase), p.SessionId);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return (false, -1);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // A fresh server instance is created for each connection, so a new client can connect
            // while earlier ones are still being served.
            NamedPipeServerStream pipe = CreatePipe();
            try { await pipe.WaitForConnectionAsync(stoppingToken); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            int id = Interlocked.Increment(ref _nextId);
            // Not awaited: the serve task owns the pipe from here on and disposes it itself.
            _ = Task.Run(() => ServeClientAsync(id, pipe, stoppingToken), stoppingToken);
        }
    }

    /// <summary>
    /// Off Windows, a pipe with default access is created. On Windows, LocalSystem and
    /// Administrators get full control, and any authenticated user may read and write.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(IpcPipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        // The account the service process runs under is also granted full control.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(IpcPipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ServeClientAsync(int id, NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            var (valid, session) = VerifyClient(pipe);
            if (!valid)
            {
                _log.LogWarning("설치된 Agent가 아닌 프로그램의 연결을 끊었습니다");
                return;
            }
            // A buffer size of -1 selects the default. leaveOpen keeps the pipe usable by the
            // writer and leaves disposal to the outer finally.
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, true, -1, leaveOpen: true);
            // UTF-8 without a BOM, so the first line a client reads has no preamble; AutoFlush
            // sends each line as soon as it is written.
            var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
            _clients[id] = writer;
            _clientSessions[id] = session;
            _log.LogInformation("Agent {Id} 연결됨", id);
            try
            {
                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    // A null line means the client closed its end, which ends the loop normally.
                    string? line = await reader.ReadLineAsync(ct);
                    if (line is null) break;
                    var message = IpcJson.FromLine(line);
                    // Lines that IpcJson cannot turn into a message are skipped instead of ending
                    // the connection.
                    if (message is null) continue;
                    if (message is AgentSample sample)
                    {
                        // Set before the event is raised, so handlers already see this sample as
                        // LastSample.
                        LastSampleTicksMs = Environment.TickCount64;
                        LastSample = sample;
                    }
                    MessageReceived?.Invoke(message);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
            finally
            {
                // Map entries are removed before the writer is disposed. A broadcast already
                // iterating may still reach this writer, and BroadcastAsync catches
                // ObjectDisposedException for that case.
                _clients.TryRemove(id, out _);
                _clientSessions.TryRemove(id, out _);
                await writer.DisposeAsync();
                _log.LogInformation("Agent {Id} 연결 끊김", id);
            }
        }
        finally { await pipe.DisposeAsync(); }
    }

    /// <summary>
    /// Serializes the message once, then writes it to each client in turn, awaiting each write. A
    /// client whose write fails is dropped from the writer map. With no clients connected, nothing
    /// is sent.
    /// </summary>
    public async Task BroadcastAsync(IpcMessage message)
    {
        string line = IpcJson.ToLine(message);
        foreach (var (id, writer) in _clients)
        {
            try { await writer.WriteLineAsync(line); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                _clients.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Counts stored writers, i.e. verified clients that have not yet been removed.
    /// </summary>
    public int ConnectedCount => _clients.Count;
}
