/*
 * Pairs this machine with a parent's phone. It reads the server settings, then reuses the stored
 * anonymous account by refreshing its token, or signs up a new one, and saves the refresh token
 * under a locked-down "secure" directory. It then requests a pairing code and shows it as a QR
 * window. While the window is open, a background task polls the server until the device appears as
 * linked, the deadline passes or the window closes. The UI thread and the poll task share the
 * window, the access token and user id, and a cancellation source that stops polling once the
 * window returns. Exit codes are 0 for missing config, already linked or newly linked, 1 for
 * server or storage errors, 2 for not linked, and 3 for a missing parent URL.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using QRCoder;

namespace SavePoint.Setup;

/// <summary>pair 서브커맨드 오케스트레이션.</summary>
public static class Pairing
{
    /// <summary>
    /// QR PNG 바이트를 생성합니다.
    /// </summary>
    /// <param name="url">QR에 인코딩할 URL.</param>
    /// <returns>PNG 형식의 바이트 배열.</returns>
    public static byte[] GenerateQrCodePng(string url)
    {
        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrData);
        // ECC level Q lets the code survive roughly a quarter of its modules being damaged, and
        // each module is drawn as a 20×20 pixel square.
        return qrCode.GetGraphic(pixelsPerModule: 20);
    }

    /// <summary>
    /// 보안 디렉터리를 생성하고, CommonApplicationData 아래에 있으면
    /// 상속을 차단한 뒤 SYSTEM+Administrators만 FullControl을 갖는 ACL을 적용합니다.
    /// Windows가 아닌 OS에서는 no-op.
    /// </summary>
    /// <param name="secureDir">보안 디렉터리 경로.</param>
    /// <param name="enforceAcl">false면 ACL 설정을 건너뜀 (테스트용).</param>
    public static void EnsureSecureDirectory(string secureDir, bool enforceAcl = true)
    {
        // 먼저 디렉터리 생성
        var info = Directory.CreateDirectory(secureDir);
        // The directory is created even when the ACL is skipped, so callers can always write into
        // it afterwards.
        if (!enforceAcl || !OperatingSystem.IsWindows())
        {
            return;
        }

        var commonAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData);
        // This is a case-insensitive textual prefix check. The default data directory,
        // CommonApplicationData\SavePoint\secure, passes it, while a test-supplied path elsewhere
        // keeps its inherited permissions.
        if (!secureDir.StartsWith(commonAppData, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // 상속을 차단하고 기존 ACL을 새 ACL로 대체함
        var security = new DirectorySecurity();
        // Marking the ACL protected stops parent folders' entries from flowing in, and
        // preserveInheritance false drops the inherited copies, so only the two rules added below
        // remain.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // DACL은 SYSTEM+Administrators만
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[]
                 {
                     WellKnownSidType.LocalSystemSid,
                     WellKnownSidType.BuiltinAdministratorsSid,
                 })
        {
            // The container and object inherit flags make new subfolders and files, including the
            // token file and its .tmp sibling, receive the same two-entry ACL.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                inherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // This replaces the directory's ACL. It throws when the process lacks rights to change it,
        // and SaveDeviceToken passes that exception on to Run.
        info.SetAccessControl(security);
    }

    /// <summary>
    /// 기기 리프레시 토큰을 로드합니다.
    /// 파일이 없거나 파싱에 실패하면 null을 반환합니다.
    /// </summary>
    public static DeviceToken? LoadDeviceToken(string dataDir)
    {
        var path = Path.Combine(dataDir, "secure", "device-token.json");
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            // Read errors and malformed JSON fall into the catch and return null, which makes Run
            // sign up a fresh anonymous account. A file holding JSON null also yields null.
            return JsonSerializer.Deserialize<DeviceToken>(json, TokenJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 기기 리프레시 토큰을 저장합니다.
    /// ACL을 먼저 강제한 뒤 tmp 파일에 쓰고 원자적 이동을 수행합니다.
    /// </summary>
    public static void SaveDeviceToken(string dataDir, DeviceToken token)
    {
        var secureDir = Path.Combine(dataDir, "secure");
        // The ACL is enforced before anything is written, so the temporary file is created already
        // covered by the restricted inherited permissions.
        EnsureSecureDirectory(secureDir);

        var path = Path.Combine(secureDir, "device-token.json");
        // The temporary file sits in the same directory, so the final move or replace stays on one
        // volume.
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(token, TokenJsonOptions);
        File.WriteAllText(tmp, json, Encoding.UTF8);
        // File.Replace needs an existing destination, and File.Move without overwrite fails if the
        // destination exists, hence the branch. No backup copy is kept.
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }

    /// <summary>
    /// Load and save share these options, so the file is written indented and read back with the
    /// same settings.
    /// </summary>
    private static readonly JsonSerializerOptions TokenJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// pair 서브커맨드 메인 로직.
    /// 서버 config 확인 → 계정 준비 → 연결 코드 발급 → QR 표시 → 폴링.
    /// </summary>
    public static int Run(
        bool force = false,
        string? parentUrlOverride = null,
        string? appSettingsPath = null,
        string? dataDir = null,
        HttpClient? httpClient = null,
        Action<QrWindow>? windowRunner = null,
        Action? restartServiceAction = null,
        TimeSpan? timeout = null,
        TimeSpan? pollInterval = null)
    {
        var config = PairingConfig.Load(parentUrlOverride, appSettingsPath);
        if (config is null || !config.IsValid)
        {
            Console.WriteLine("서버 설정 없음");
            return 0;
        }

        if (string.IsNullOrWhiteSpace(config.ParentAppUrl))
        {
            Console.WriteLine("부모 앱 주소가 설정되지 않아 폰 연결을 건너뜁니다. (--parent-url 로 지정 가능)");
            return 3;
        }

        // The default data root is CommonApplicationData\SavePoint, which makes the secure
        // subfolder fall under the ACL rule in EnsureSecureDirectory.
        var dir = dataDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SavePoint");

        var client = new PairingClient(httpClient);
        var userId = string.Empty;
        var accessToken = string.Empty;

        try
        {
            // With force set, the stored token is ignored and the flow always signs up a new
            // anonymous account.
            var existingToken = force ? null : LoadDeviceToken(dir);
            if (existingToken is not null && !string.IsNullOrWhiteSpace(existingToken.RefreshToken))
            {
                try
                {
                    var (refreshedId, newRefresh, newAccess) = client.RefreshTokenAsync(
                        config.ServerUrl, config.ServerAnonKey,
                        existingToken.RefreshToken, existingToken.UserId)
                        .GetAwaiter().GetResult();
                    userId = refreshedId;
                    accessToken = newAccess;
                    // The server returns a new refresh token on each refresh, so it is saved at
                    // once. If that save throws, the outer generic catch returns 1.
                    SaveDeviceToken(dir, new DeviceToken(refreshedId, newRefresh));

                    // When the refresh succeeded but this check throws, accessToken is no longer
                    // empty. The exception filter below then does not match, and the outer catch
                    // returns 1.
                    var (alreadyLinked, _) = client.CheckDeviceLinkedAsync(
                        config.ServerUrl, config.ServerAnonKey, accessToken, userId)
                        .GetAwaiter().GetResult();
                    if (alreadyLinked)
                    {
                        Console.WriteLine("이미 부모 폰과 연결되어 있어요");
                        return 0;
                    }
                }
                catch (HttpRequestException) when (string.IsNullOrEmpty(accessToken))
                {
                    // 만료 토큰 → 익명 재가입으로 폴백 (새로 고친 뒤의 연결 확인 실패는 서버 오류로 끝낸다)
                    existingToken = null;
                    userId = string.Empty;
                    accessToken = string.Empty;
                }
            }

            // This also covers a stored token whose RefreshToken is blank: the refresh branch is
            // skipped, userId stays empty, and sign-up runs.
            if (existingToken is null || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(accessToken))
            {
                var (newUserId, newRefresh, newAccess) = client.SignUpAnonymousAsync(
                    config.ServerUrl, config.ServerAnonKey)
                    .GetAwaiter().GetResult();
                userId = newUserId;
                accessToken = newAccess;
                try
                {
                    // A failure to persist the new account's token ends the run with 1 before any
                    // pairing code is requested.
                    SaveDeviceToken(dir, new DeviceToken(newUserId, newRefresh));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[오류] 기기 보안 토큰 저장 실패 (보안 권한 설정 불가): {ex.Message}");
                    return 1;
                }
            }
        }
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"[오류] 서버 요청 실패: {ex.Message}");
            return 1;
        }
        catch (Exception ex)
        {
            // This also catches non-HTTP failures such as a missing property in a server JSON
            // response or an ACL error raised while saving after a refresh.
            Console.WriteLine($"[오류] 계정 준비 중 오류 발생: {ex.Message}");
            return 1;
        }

        string code;
        try
        {
            // The access token comes from either the refresh branch or the sign-up branch. Both
            // leave it non-empty at this point.
            code = client.RequestPairingAsync(
                config.ServerUrl, config.ServerAnonKey, accessToken)
                .GetAwaiter().GetResult();
        }
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"[오류] 연결 코드 요청 실패: {ex.Message}");
            return 1;
        }
        catch (Exception ex)
        {
            // An empty pairing code from the server arrives here as InvalidOperationException.
            Console.WriteLine($"[오류] 연결 코드 요청 중 오류 발생: {ex.Message}");
            return 1;
        }

        // ParentAppUrl이 유효한 http(s) 주소가 아니면 InvalidOperationException
        var pairingUrl = PairingClient.FormatPairingUrl(config.ParentAppUrl, code);

        Console.WriteLine("부모님 폰과 연결해야 시간 관리가 시작돼요");
        Console.WriteLine("부모님 폰 카메라로 QR을 찍어 주세요. (10분 동안 유효)");

        // With the defaults, a 10-minute window and a 3-second interval allow at most about 200
        // link checks. The deadline is fixed before the window opens.
        var effectiveTimeout = timeout ?? TimeSpan.FromMinutes(10);
        var effectivePoll = pollInterval ?? TimeSpan.FromSeconds(3);
        var deadline = DateTimeOffset.UtcNow.Add(effectiveTimeout);

        var qrBytes = GenerateQrCodePng(pairingUrl);
        using var qrStream = new MemoryStream(qrBytes);
        using var qrSource = System.Drawing.Image.FromStream(qrStream);
        // Copying into a new Bitmap gives an image that no longer depends on the source stream.
        using var qrImage = new System.Drawing.Bitmap(qrSource);

        using var window = new QrWindow(qrImage, effectiveTimeout);
        using var cts = new CancellationTokenSource();
        var ct = cts.Token;

        // The task captures window, accessToken and userId, so it must finish before Run reads
        // window.IsLinked.
        var pollTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < deadline)
            {
                try
                {
                    // Each pass waits first, so the first check happens one interval after the
                    // window opens.
                    await Task.Delay(effectivePoll, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    // The token is passed through so an in-flight request is abandoned on cancel.
                    // The resulting OperationCanceledException is excluded from the catch below
                    // and ends the task.
                    var (linked, nickname) = await client.CheckDeviceLinkedAsync(
                        config.ServerUrl, config.ServerAnonKey, accessToken, userId, ct);
                    if (linked)
                    {
                        // Marks the window as linked and stops polling. What happens to the window
                        // after that depends on QrWindow.
                        window.SetLinked(nickname);
                        return;
                    }
                }
                catch (HttpRequestException ex)
                {
                    // 일시적인 서버 오류는 무시 — 콘솔에만 기록
                    Console.WriteLine($"[경고] 연결 확인 중 일시적 서버 오류: {ex.Message}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Console.WriteLine($"[경고] 연결 확인 중 예외: {ex.Message}");
                }
            }
        });

        try
        {
            // WinForms 창은 STA 스레드에서 실행해야 함.
            if (windowRunner is not null)
            {
                // An injected runner replaces the WinForms message loop entirely, and the
                // MessageBox below is then skipped.
                windowRunner(window);
            }
            else
            {
                // 현재 스레드가 이미 STA면 추가 스레드 없이 바로 실행
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    try
                    {
                        // SetCompatibleTextRenderingDefault throws once any window has been
                        // created in the process, so failures here are ignored.
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                    }
                    catch { /* 무시 */ }
                    // This call blocks until the QR window closes.
                    Application.Run(window);
                }
                else
                {
                    // A dedicated STA thread hosts the window when the caller's thread is MTA, for
                    // example a console host.
                    var uiThread = new Thread(() =>
                    {
                        try
                        {
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                        }
                        catch { /* 무시 */ }
                        Application.Run(window);
                    });
                    uiThread.SetApartmentState(ApartmentState.STA);
                    uiThread.Start();
                    // Join blocks Run until the window closes, giving the same blocking behaviour
                    // as the direct branch.
                    uiThread.Join();
                }
            }
        }
        finally
        {
            // Cancelling first ends the delay or request in progress, and the wait afterwards
            // makes sure polling has fully stopped before the link state is read.
            cts.Cancel();
            try { pollTask.GetAwaiter().GetResult(); } catch { /* 취소 시 예외 무시 */ }
        }

        if (window.IsLinked)
        {
            // An empty or whitespace nickname falls back to the product name in the success
            // message.
            var label = string.IsNullOrWhiteSpace(window.LinkedNickname) ? "세이브포인트" : window.LinkedNickname;
            Console.WriteLine($"'{label}'(으)로 연결됐어요!");
            if (restartServiceAction is not null)
            {
                // The injected action replaces the sc.exe restart, which lets callers skip
                // touching the real service.
                restartServiceAction();
            }
            else
            {
                RestartService();
            }

            return 0;
        }

        if (!window.IsLinked && windowRunner is null)
        {
            // 사용자가 창을 닫아 취소했거나 타임아웃이 된 경우에만 MessageBox를 띄웁니다.
            try
            {
                MessageBox.Show(
                    "아직 부모님 폰과 연결되지 않아 시간 관리가 꺼져 있어요. 시작 메뉴의 '세이브포인트 폰 연결'로 다시 연결할 수 있어요.",
                    "세이브포인트",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch { /* MessageBox 실패 무시 */ }
        }

        // 타임아웃/취소 공통 메시지
        Console.WriteLine("아직 연결되지 않아 시간 관리가 꺼져 있어요. SavePoint.Setup.exe pair로 연결해 주세요");
        // Timeout, window close and an injected runner without a link all end here with exit code
        // 2.
        return 2;
    }

    /// <summary>
    /// SavePoint Windows 서비스를 재시작합니다.
    /// sc.exe stop → 종료 대기(최대 10초) → sc.exe start 순으로 수행합니다.
    /// </summary>
    private static void RestartService()
    {
        Console.WriteLine("SavePoint 서비스를 재시작합니다...");
        // The stop result is not checked, so an already stopped service simply continues to the
        // wait loop.
        ProcessRunner.Run("sc.exe", "stop SavePoint");

        // Polls once per second for up to 10 seconds. For example, if the query reports STOPPED on
        // the third pass, the start is issued after about 3 seconds. After 10 passes, start is
        // attempted regardless.
        for (var i = 0; i < 10; i++)
        {
            Thread.Sleep(1000);
            var query = ProcessRunner.Run("sc.exe", "query SavePoint");
            // A failed query also ends the wait, so a missing service does not stall the loop.
            if (query.StandardOutput.Contains("STOPPED") || !query.Success)
            {
                break;
            }
        }

        ProcessRunner.Run("sc.exe", "start SavePoint");
    }
}
