namespace SavePoint.Core;

/// <summary>
/// 아이 계정을 일반 사용자로 내려도 되는지 판단하는 순수 로직입니다.
/// 이 클래스는 "내려도 되는가"만 판단하며, WhyCannotDemote는 막는 사유 문구를 반환합니다.
/// </summary>
public static class AccountGuard
{
    /// <param name="accounts">관리 대상 Windows 계정 목록.</param>
    /// <param name="currentUser">지금 설치를 실행 중인 계정 이름.</param>
    /// <param name="child">내리려는 계정 이름.</param>
    /// <returns>내릴 수 없으면 그 이유, 내릴 수 있으면 null.</returns>
    public static string? WhyCannotDemote(IReadOnlyList<LocalAccount> accounts, string currentUser, string child)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        if (string.IsNullOrWhiteSpace(child))
        {
            return "아이 계정 이름이 비어 있습니다.";
        }

        var existing = accounts.FirstOrDefault(
            a => string.Equals(a.Name, child, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            return $"아이 계정 '{child}'을(를) 찾을 수 없습니다.";
        }

        // 현재 실행 중인 계정은 일반 사용자로 내리지 않는다 — 스스로 권한을 잃는 상황을 막는다.
        if (string.Equals(currentUser, child, StringComparison.OrdinalIgnoreCase))
        {
            return $"현재 설치를 실행 중인 계정('{currentUser}')은 일반 사용자로 내릴 수 없습니다.";
        }

        // 이미 일반 사용자면 내릴 것이 없다.
        if (!existing.IsAdmin)
        {
            return $"아이 계정 '{child}'은(는) 이미 일반 사용자입니다.";
        }

        // 아이 계정 외에 활성화된 로컬 관리자가 하나라도 있어야 한다 — 없으면 PC에 관리자가 남지 않는다.
        var otherAdmin = accounts.Count(
            a => a.Enabled
                 && a.IsAdmin
                 && !string.Equals(a.Name, child, StringComparison.OrdinalIgnoreCase));
        if (otherAdmin == 0)
        {
            return "아이 계정을 일반 사용자로 내리면 PC에 활성화된 관리자 계정이 남지 않습니다.";
        }

        return null;
    }
}
