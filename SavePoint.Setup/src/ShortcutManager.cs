using System.Diagnostics.CodeAnalysis;

namespace SavePoint.Setup;

/// <summary>
/// 부모 폰 페어링(pair) 명령을 쉽게 실행할 수 있는 윈도우 바로가기(.lnk) 파일을
/// 제거 또는 생성하는 기능을 제공합니다.
/// </summary>
public static class ShortcutManager
{
    public const string ShortcutFileName = "세이브포인트 폰 연결.lnk";

    /// <summary>
    /// 페어링 명령용 바로가기(.lnk)의 전체 파일 경로를 반환합니다. 미지정 시 시스템 공용 프로그램 폴더를 사용합니다.
    /// </summary>
    public static string GetPairShortcutPath(string? commonProgramsDirectory = null)
    {
        var programsPath = commonProgramsDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        return Path.Combine(programsPath, ShortcutFileName);
    }

    /// <summary>
    /// 폰 페어링 바로가기 생성에 필요한 정보(경로, 인수, 아이콘 등)를 반환합니다.
    /// </summary>
    public static ShortcutDefinition CreatePairShortcutDefinition(string installDir)
    {
        var setupExePath = Path.Combine(installDir, "SavePoint.Setup.exe");
        var agentExePath = Path.Combine(installDir, "SavePoint.Agent.exe");

        return new ShortcutDefinition(
            TargetPath: setupExePath,
            Arguments: "pair",
            WorkingDirectory: installDir,
            IconLocation: $"{agentExePath},0",
            Description: "세이브포인트 부모 폰 연결");
    }

    /// <summary>
    /// 시스템에 바로가기(.lnk)를 실제로 생성합니다.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1416:플랫폼 호환성 유효성 검사", Justification = "동적 COM(wscript.shell) 사용으로 정적 분석 호환성을 만족합니다.")]
    public static bool CreateShortcut(string shortcutPath, ShortcutDefinition definition)
    {
        if (!OperatingSystem.IsWindows()) return false;

        try
        {
            var dir = Path.GetDirectoryName(shortcutPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return false;

            dynamic shell = Activator.CreateInstance(shellType)!;
            if (shell == null) return false;

            dynamic shortcut = shell.CreateShortcut(shortcutPath);

            shortcut.TargetPath = definition.TargetPath;
            shortcut.Arguments = definition.Arguments;
            shortcut.WorkingDirectory = definition.WorkingDirectory;
            shortcut.IconLocation = definition.IconLocation;
            shortcut.Description = definition.Description;
            shortcut.Save();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[경고] 바로가기 생성 중 예외 발생: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 지정한 경로의 바로가기를 제거합니다.
    /// </summary>
    public static bool DeleteShortcut(string shortcutPath)
    {
        try
        {
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
                return true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[경고] 바로가기 삭제 중 예외 발생: " + ex.Message);
        }
        return false;
    }
}
