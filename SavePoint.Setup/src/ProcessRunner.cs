using System.ComponentModel;
using System.Diagnostics;

namespace SavePoint.Setup;

/// <summary>외부 프로그램(sc.exe 등)을 실행하고 끝날 때까지 기다린다.</summary>
public static class ProcessRunner
{
    /// <summary>실행 결과. 종료 코드가 0이면 Success.</summary>
    public record Result(bool Success, string StandardOutput);

    /// <summary>프로그램을 실행해 표준 출력을 모은다. 실행할 수 없으면 예외 대신 Success=false.</summary>
    public static Result Run(string fileName, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            if (process is null)
            {
                return new Result(false, string.Empty);
            }

            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result(process.ExitCode == 0, output);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Console.WriteLine($"[경고] {fileName} 실행 실패: {ex.Message}");
            return new Result(false, string.Empty);
        }
    }
}
