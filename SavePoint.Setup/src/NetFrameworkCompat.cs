// net48에 없는 것들 — 호출하는 코드는 그대로 두고 여기서 채운다.
namespace System.Runtime.CompilerServices
{
    /// <summary>record의 init 접근자에 필요한 표시 형식.</summary>
    internal static class IsExternalInit
    {
    }
}

namespace SavePoint.Setup
{
    /// <summary>System.OperatingSystem.IsWindows()를 대신한다(호출하는 쪽과 같은 네임스페이스라 먼저 찾힌다).</summary>
    internal static class OperatingSystem
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    /// <summary>net48의 HttpContent에는 CancellationToken을 받는 ReadAsStringAsync가 없다.</summary>
    internal static class HttpContentExtensions
    {
        public static async Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return await content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}
