namespace SavePoint.Core;

/// <summary>
/// 게임 카탈로그 한 항목 — 프로세스 이름, 서명자, 창 제목 힌트로 게임·런처를 알아본다.
/// </summary>
public record GameEntry(
    string Id,
    string NameKo,
    GameKind Kind,
    IReadOnlyList<string> ExeNames,
    IReadOnlyList<string> AmbiguousExeNames,
    string SignerHint,
    IReadOnlyList<string> WindowTitleHints);
