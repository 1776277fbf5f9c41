namespace SavePoint.Setup;

/// <summary>바로가기(.lnk) 하나에 들어갈 정보.</summary>
public record ShortcutDefinition(
    string TargetPath,
    string Arguments,
    string WorkingDirectory,
    string IconLocation,
    string Description);
