namespace SavePoint.Setup;

/// <summary>SavePoint.Setup.exe 진입점: pair / install / uninstall.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        switch (args.Length > 0 ? args[0] : string.Empty)
        {
            case "pair":
                var urlIndex = Array.IndexOf(args, "--parent-url");
                var parentUrl = urlIndex > 0 && urlIndex + 1 < args.Length ? args[urlIndex + 1] : null;
                return Pairing.Run(args.Contains("--force"), parentUrl);

            case "install":
                var shortcutPath = ShortcutManager.GetPairShortcutPath();
                var created = ShortcutManager.CreateShortcut(
                    shortcutPath, ShortcutManager.CreatePairShortcutDefinition(AppContext.BaseDirectory));
                Console.WriteLine(created
                    ? $"시작 메뉴에 '세이브포인트 폰 연결' 바로가기를 만들었어요: {shortcutPath}"
                    : "시작 메뉴 바로가기를 만들지 못했어요.");
                return 0;

            case "uninstall":
                var alerted = UninstallNotifier.SendUninstallAlertAsync().GetAwaiter().GetResult();
                Console.WriteLine(alerted ? "부모님께 삭제 시도 알림을 보냈어요." : "부모님께 삭제 시도 알림을 보내지 못했어요.");
                var deleted = ShortcutManager.DeleteShortcut(ShortcutManager.GetPairShortcutPath());
                Console.WriteLine(deleted ? "시작 메뉴 바로가기를 지웠어요." : "지울 시작 메뉴 바로가기가 없어요.");
                return 0;

            default:
                Console.WriteLine("사용법: SavePoint.Setup.exe pair [--force] [--parent-url URL] | install | uninstall");
                return 1;
        }
    }
}
