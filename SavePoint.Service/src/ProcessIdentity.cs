using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace SavePoint.Service;

/// <summary>
///프로그램(프로세스) 실행 파일의 식별 정보 — 게임인지 판단하는 데 쓴다.
///같은 프로세스를 여러 번 조회해도 (PID, 시작 시각)이 같으면 결과를 재사용한다.
/// </summary>
public sealed record ProcessIdentity(string ExeName, string? OriginalFilename, string? InternalName, string? Signer)
{
    static readonly Dictionary<(int Pid, DateTime Start), ProcessIdentity> Cache = new();

    /// <summary>프로세스에서 조회하며 (PID, 시작 시각)으로 캐시한다 — 버전 정보·서명 조회는 비싸므로, 같은 프로세스는 식별 정보도 같다고 보고 재사용한다(PID는 재사용될 수 있으니 시작 시각까지 본다). 시작 시각을 읽을 수 없으면 실행 파일 이름만 채운다.</summary>
    public static ProcessIdentity Of(Process p)
    {
        DateTime start;
        try { start = p.StartTime; }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return new ProcessIdentity(p.ProcessName + ".exe", null, null, null);
        }
        if (Cache.TryGetValue((p.Id, start), out var cached))
            return cached;

        string? path = null, original = null, internalName = null, signer = null;
        try { path = p.MainModule?.FileName; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
        if (path is not null)
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            original = info.OriginalFilename;
            internalName = info.InternalName;
            try { using var cert = X509Certificate.CreateFromSignedFile(path); signer = cert.Subject; }
            catch (System.Security.Cryptography.CryptographicException) { }
        }
        var identity = new ProcessIdentity(p.ProcessName + ".exe", original, internalName, signer);
        // 무한정 쌓이지 않도록 가끔 비운다.
        if (Cache.Count > 2000) Cache.Clear();
        Cache[(p.Id, start)] = identity;
        return identity;
    }
}
