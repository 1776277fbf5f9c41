/*
 * Tests the device pairing setup against an in-memory HTTP handler instead of a real server. Each
 * test writes a temporary appsettings file and runs Pairing.Run through Pair, passing in the
 * window runner, the restart action and short timeouts. It then checks the exit code, the recorded
 * request lines and the device token left in the data directory. Linked gives canned replies for
 * sign-up, token refresh, the pairing-code request and the device lookup, and its flag decides
 * whether the device already shows as linked. The last three tests cover parent-URL precedence,
 * the uninstall alert and the pair shortcut.
 */
using System.Net;
using System.Text;
using System.Windows.Forms;
using SavePoint.Setup;

namespace SavePoint.Setup.Tests;

/// <summary>서버 대신 요청을 기록하고 routes의 답을 돌려준다.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Each entry is "METHOD path?query body" with trailing spaces trimmed. Entries are added under
    /// a lock so that concurrent sends cannot corrupt the list, and the tests read it only after
    /// Run returns.
    /// </summary>
    public readonly List<string> Calls = new();
    /// <summary>
    /// Returns null for a call it does not know, which SendAsync turns into an empty 404.
    /// </summary>
    private readonly Func<string, (HttpStatusCode, string)?> _routes;

    public FakeServer(Func<string, (HttpStatusCode, string)?> routes) => _routes = routes;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request with no content gives an empty body, so TrimEnd drops the trailing space and a
        // GET is recorded as just method and path.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        var call = $"{request.Method} {request.RequestUri!.PathAndQuery} {body}".TrimEnd();
        lock (Calls) Calls.Add(call);
        // Every request must carry the ServerAnonKey from the settings file as exactly one apikey
        // header. A missing header makes GetValues throw, and a repeated one fails Single, so the
        // test fails inside the handler.
        Assert.Equal("local-anon-key", request.Headers.GetValues("apikey").Single());
        var (status, json) = _routes(call) ?? (HttpStatusCode.NotFound, "");
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// Sign-up and refresh both answer with this session, so after any successful auth the saved
    /// token is user-1 with ref2.
    /// </summary>
    private const string Session = """{"access_token":"acc","refresh_token":"ref2","user":{"id":"user-1"}}""";
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own empty directory for settings
    /// and tokens.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "sp-setup-" + Guid.NewGuid().ToString("N"));
    private readonly string _appSettings;

    public SetupTests()
    {
        Directory.CreateDirectory(_dir);
        _appSettings = Path.Combine(_dir, "appsettings.json");
        // The default parent URL lets Run get past config loading; tests call WriteSettings again
        // to change it.
        WriteSettings("http://127.0.0.1:54321/parent");
    }

    /// <summary>
    /// Deletes the whole directory, including any device token a test saved.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The anon key written here must match the header FakeServer asserts.
    /// </summary>
    private void WriteSettings(string parentUrl) => File.WriteAllText(_appSettings,
        "{\"SavePoint\":{\"ServerUrl\":\"http://server\",\"ServerAnonKey\":\"local-anon-key\",\"ParentAppUrl\":\"" + parentUrl + "\"}}");

    /// <summary>
    /// The default window runner fails the test, so tests that expect no window leave it out.
    /// Polling every 50 ms means a 1.5 s timeout allows about 30 polls.
    /// </summary>
    private int Pair(FakeServer server, Action<QrWindow>? windowRunner = null, Action? restart = null, double timeoutSeconds = 10) =>
        Pairing.Run(appSettingsPath: _appSettings, dataDir: _dir, httpClient: new HttpClient(server),
            windowRunner: windowRunner ?? (_ => Assert.Fail("창이 뜨면 안 됩니다")), restartServiceAction: restart ?? (() => { }),
            timeout: TimeSpan.FromSeconds(timeoutSeconds), pollInterval: TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Routes by prefix. The flag picks between a one-device list and an empty array, and any other
    /// call gets null, which becomes a 404.
    /// </summary>
    private static (HttpStatusCode, string)? Linked(string call, bool linked) => call switch
    {
        _ when call.StartsWith("POST /auth/v1/signup") => (HttpStatusCode.OK, Session),
        _ when call.StartsWith("POST /auth/v1/token?grant_type=refresh_token") => (HttpStatusCode.OK, Session),
        _ when call.StartsWith("POST /rest/v1/rpc/request_pairing") => (HttpStatusCode.OK, "\"123456\""),
        _ when call.StartsWith("GET /rest/v1/devices") => (HttpStatusCode.OK, linked ? """[{"id":"dev-1","nickname":"민준"}]""" : "[]"),
        _ => null,
    };

    [Fact]
    public void New_device_signs_up_shows_the_code_and_restarts_the_service_once_linked()
    {
        var polls = 0;
        // The increment runs only for GET calls because && short-circuits. The first device poll
        // sees an empty list and the second one sees the device, so the window must be open while
        // the first poll fails.
        var server = new FakeServer(call => Linked(call, call.StartsWith("GET") && ++polls >= 2));
        var restarted = false;
        QrWindow? shown = null;

        // Application.Run blocks on the window's message loop until the window closes itself after
        // the link shows up.
        var exit = Pair(server, w => { shown = w; Application.Run(w); }, () => restarted = true);

        Assert.Equal(0, exit);
        Assert.True(restarted);
        Assert.Equal(("민준", false), (shown!.LinkedNickname, shown.IsTimedOut));
        // A device with no saved token signs up with an empty body, then asks for a pairing code,
        // in that order and before any poll.
        Assert.Equal(new[] { "POST /auth/v1/signup {}", "POST /rest/v1/rpc/request_pairing {}" }, server.Calls.Take(2));
        // The lookup filters by the user id taken from the sign-up session.
        Assert.Contains("/rest/v1/devices?select=id,nickname&device_user_id=eq.user-1", server.Calls[2]);
        // The saved token pairs the session's user id with its refresh token.
        Assert.Equal(new DeviceToken("user-1", "ref2"), Pairing.LoadDeviceToken(_dir));
    }

    [Fact]
    public void Saved_token_that_is_already_linked_refreshes_and_ends_without_a_window()
    {
        // A saved token makes Run refresh it instead of signing up.
        Pairing.SaveDeviceToken(_dir, new DeviceToken("user-1", "ref1"));
        var server = new FakeServer(call => Linked(call, true));

        Assert.Equal(0, Pair(server));
        Assert.Equal("POST /auth/v1/token?grant_type=refresh_token {\"refresh_token\":\"ref1\"}", server.Calls[0]);
        // The refresh rotates the stored token from ref1 to the session's ref2.
        Assert.Equal("ref2", Pairing.LoadDeviceToken(_dir)!.RefreshToken);

        // 새로 고친 뒤 연결 확인만 잠깐 실패하면 서버 오류로 끝나고, 부모와 이어진 계정은 그대로 둔다.
        var flaky = new FakeServer(call => call.StartsWith("GET /rest/v1/devices") ? (HttpStatusCode.BadGateway, "") : Linked(call, true));
        // This second run refreshes with the ref2 saved by the first run; the 502 on the device
        // lookup ends it with exit code 1.
        Assert.Equal(1, Pair(flaky));
        Assert.DoesNotContain(flaky.Calls, call => call.StartsWith("POST /auth/v1/signup"));
        // The token written by the refresh stays, and no new account is created.
        Assert.Equal(new DeviceToken("user-1", "ref2"), Pairing.LoadDeviceToken(_dir));
    }

    [Fact]
    public void Window_closes_itself_when_nobody_links_in_time()
    {
        var server = new FakeServer(call => Linked(call, false));
        QrWindow? shown = null;

        // Exit code 2 means nobody linked before the 1.5 s timeout; the restart action must not
        // run in that case.
        Assert.Equal(2, Pair(server, w => { shown = w; Application.Run(w); }, () => Assert.Fail("재시작하면 안 됩니다"), timeoutSeconds: 1.5));
        Assert.True(shown!.IsTimedOut);
    }

    [Fact]
    public void Missing_settings_parent_url_or_server_give_their_exit_codes()
    {
        var failing = new FakeServer(_ => (HttpStatusCode.InternalServerError, ""));
        // With valid settings, a 500 on the first call gives exit code 1.
        Assert.Equal(1, Pair(failing));

        WriteSettings("");
        // An empty parent URL gives exit code 3.
        Assert.Equal(3, Pair(failing));

        File.Delete(_appSettings);
        // With no settings file at all, Run returns 0.
        Assert.Equal(0, Pair(failing));
        // Across all three runs only one request was sent, so the empty-URL run and the
        // missing-settings run never reach the server.
        Assert.Single(failing.Calls);
    }

    [Fact]
    public void Parent_url_from_the_command_line_wins_over_appsettings()
    {
        Assert.Equal("http://127.0.0.1:54321/parent", PairingConfig.Load(null, _appSettings)!.ParentAppUrl);
        // The command-line value is trimmed and replaces the value from the file.
        Assert.Equal("https://parent.example/app", PairingConfig.Load(" https://parent.example/app ", _appSettings)!.ParentAppUrl);
    }

    [Fact]
    public async Task Uninstall_alerts_the_linked_parent()
    {
        // Alerts get a 201; everything else goes through Linked with the device already linked.
        var server = new FakeServer(call => Linked(call, true) ?? (call.StartsWith("POST /rest/v1/alerts") ? (HttpStatusCode.Created, "") : null));
        // With no saved device token, the call returns false and sends no request.
        Assert.False(await UninstallNotifier.SendUninstallAlertAsync(new HttpClient(server), _dir, _appSettings));
        Assert.Empty(server.Calls);

        Pairing.SaveDeviceToken(_dir, new DeviceToken("user-1", "ref1"));
        Assert.True(await UninstallNotifier.SendUninstallAlertAsync(new HttpClient(server), _dir, _appSettings));
        // The alert is the last request, and it uses the device id dev-1 from the device lookup.
        Assert.Equal("POST /rest/v1/alerts {\"device_id\":\"dev-1\",\"event_type\":\"uninstall_try\",\"payload\":{}}", server.Calls.Last());
    }

    [Fact]
    public void Pair_shortcut_runs_setup_pair_and_can_be_deleted()
    {
        var definition = ShortcutManager.CreatePairShortcutDefinition(_dir);
        Assert.Equal(Path.Combine(_dir, "SavePoint.Setup.exe"), definition.TargetPath);
        // The shortcut starts the Setup executable in the given directory with the pair argument,
        // using the same directory as its working directory.
        Assert.Equal(("pair", _dir), (definition.Arguments, definition.WorkingDirectory));

        var path = ShortcutManager.GetPairShortcutPath(_dir);
        File.WriteAllText(path, "lnk");
        // DeleteShortcut returns true only when a file was there to remove, whatever it contains;
        // the second call finds nothing and returns false.
        Assert.True(ShortcutManager.DeleteShortcut(path));
        Assert.False(File.Exists(path));
        Assert.False(ShortcutManager.DeleteShortcut(path));
    }
}
