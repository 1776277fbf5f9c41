/*
 * Exercises the pure rule logic in SavePoint.Core by building inputs directly and comparing the
 * returned records. Covered areas are catalog parsing and matching of processes to games, per-game
 * limits, folding foreground samples into activity segments, and the in-match grace that can hold
 * off a lock. Also covered are settings JSON with preset fallback, IPC line encoding, the account
 * demotion guard and short-form URL checks. Fixtures come from TestData; the only shared input is
 * the catalog JSON.
 */
using SavePoint.Core;
using static SavePoint.Tests.Core.TestData;

namespace SavePoint.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// The fourth entry has no id, and the roblox entry's player.exe only counts when a window
    /// title hint is present.
    /// </summary>
    const string CatalogJson = """
        [
          { "id": "lol", "name_ko": "리그 오브 레전드", "exe_names": ["League of Legends.exe"], "signer_hint": "Riot Games" },
          { "id": "other-lol", "exe_names": ["C:\\Games\\League of Legends.exe"] },
          { "id": "roblox", "kind": "launcher", "ambiguous_exe_names": ["player.exe"], "window_title_hints": ["Roblox"] },
          { "name_ko": "아이디 없음" }
        ]
        """;

    [Fact]
    public void Catalog_reads_entries_and_matcher_ranks_signer_over_name()
    {
        var catalog = GameCatalog.FromJson(CatalogJson);
        // The entry without an id is dropped, and the other entries keep their file order.
        Assert.Equal(new[] { "lol", "other-lol", "roblox" }, catalog.Entries.Select(e => e.Id));
        Assert.Equal(GameKind.Launcher, catalog.Entries[2].Kind);

        // The exe name is taken from the full path, and a signer that contains the hint gives the
        // strongest match.
        Assert.Equal(new GameMatch("lol", MatchStrength.ExeNameAndSigner),
            GameMatcher.Match(catalog, new ProcessInfo(@"D:\Riot\League of Legends.exe", "CN=Riot Games, Inc.", null)));
        // A lower-case name without a signer still matches lol, at the weaker ExeName strength.
        Assert.Equal(new GameMatch("lol", MatchStrength.ExeName),
            GameMatcher.Match(catalog, new ProcessInfo("league of legends.exe", null, null)));
        // An ambiguous exe is confirmed only when the window title contains a hint; the next case,
        // with another title, gets no match.
        Assert.Equal(new GameMatch("roblox", MatchStrength.AmbiguousConfirmed),
            GameMatcher.Match(catalog, new ProcessInfo("player.exe", null, "Roblox - 놀이터")));
        Assert.Null(GameMatcher.Match(catalog, new ProcessInfo("player.exe", null, "동영상")));
    }

    [Fact]
    public void MatchAny_falls_back_to_the_original_file_names()
    {
        var catalog = GameCatalog.FromJson(CatalogJson);
        var renamed = new ProcessInfo("renamed.exe", null, null);

        // When the process name itself fails, the extra names are tried. The empty one does not
        // stop the search, and a name ending in .exe.mui still matches lol.
        Assert.Equal("lol", GameMatcher.MatchAny(catalog, renamed, "", "League of Legends.exe.mui")?.GameId);
        // A name without the .exe extension also matches.
        Assert.Equal("lol", GameMatcher.MatchAny(catalog, renamed, "League of Legends")?.GameId);
        Assert.Null(GameMatcher.MatchAny(catalog, renamed, "notepad.exe"));
    }

    [Fact]
    public void Game_limit_blocks_counts_down_and_takes_the_smaller_remaining()
    {
        // lol gets a 30-minute daily limit; roblox, with the flag set, is blocked outright.
        var s = With() with
        {
            GameLimits = new[] { new GameLimit("lol", 30, false), new GameLimit("roblox", 0, true) }
        };
        // Day 16 is a weekday, so the device has the 60-minute limit from With.
        var day = Day(At(16, 15));
        // The key is upper case, yet the 20-minute result below shows that it counts against lol:
        // 30 minutes minus 10 minutes played.
        var played = day with { GameUsedSeconds = new Dictionary<string, int> { ["LOL"] = 600 } };

        // The smaller of 20 minutes left for the game and 60 left for the device wins.
        Assert.Equal(new GameDecision(true, GameBlockReason.None, TimeSpan.FromMinutes(20)), GameLimitEngine.Evaluate(s, played, "lol", At(16, 15)));
        // 3000 s used on the device leaves 10 minutes, which is less than the game's 20.
        Assert.Equal(TimeSpan.FromMinutes(10), GameLimitEngine.Evaluate(s, played with { UsedSeconds = 3000 }, "lol", At(16, 15)).Remaining);
        // 1800 s is the whole 30-minute game limit.
        Assert.Equal(GameBlockReason.GameDailyLimitUsed, GameLimitEngine.Evaluate(s, played with { GameUsedSeconds = new Dictionary<string, int> { ["lol"] = 1800 } }, "lol", At(16, 15)).Reason);
        Assert.Equal(GameBlockReason.GameBlocked, GameLimitEngine.Evaluate(s, day, "roblox", At(16, 15)).Reason);
        Assert.Equal(GameBlockReason.DeviceLocked, GameLimitEngine.Evaluate(s, day with { ForceLocked = true }, "lol", At(16, 15)).Reason);
        // A game with no limit entry gets the device's remaining 60 minutes.
        Assert.Equal(new GameDecision(true, GameBlockReason.None, TimeSpan.FromMinutes(60)), GameLimitEngine.Evaluate(s, day, "minecraft", At(16, 15)));
    }

    [Fact]
    public void Aggregator_merges_splits_and_closes_on_a_gap()
    {
        var t0 = At(16, 15);
        ForegroundSample A(int sec) => new(t0.AddSeconds(sec), "game.exe", "게임", "g");
        ForegroundSample B(int sec) => new(t0.AddSeconds(sec), "chrome.exe", "숙제", null);
        var agg = new ActivityAggregator();

        // A switch is not reported at B(6) or B(7), so a change must last longer than a moment
        // before the old segment closes.
        Assert.Empty(new[] { A(0), A(2), A(4), B(6), B(7) }.SelectMany(agg.Add));
        // At B(9) the game segment closes at 6 s, where chrome first appeared, not at 9 s.
        Assert.Equal(new ActivitySegment(t0, t0.AddSeconds(6), "game.exe", "게임", "g"), Assert.Single(agg.Add(B(9))));
        // The 21 s gap after B(9) closes the chrome segment 2 s after its last sample (9 to 11). A
        // new segment then starts at 30.
        Assert.Equal(new ActivitySegment(t0.AddSeconds(6), t0.AddSeconds(11), "chrome.exe", "숙제", null), Assert.Single(agg.Add(B(30))));
        // A sample older than the current one yields nothing, and the next flush shows that the
        // open segment still starts at 30.
        Assert.Empty(agg.Add(B(20)));
        // Flush closes the open segment at the given time.
        Assert.Equal(new ActivitySegment(t0.AddSeconds(30), t0.AddSeconds(33), "chrome.exe", "숙제", null), Assert.Single(agg.Flush(t0.AddSeconds(33))));
    }

    [Fact]
    public void Aggregator_folds_a_short_blip_into_the_activity_around_it()
    {
        var t0 = At(16, 15);
        var agg = new ActivityAggregator();
        var samples = new ForegroundSample[]
        {
            new(t0, "game.exe", "게임", "g"), new(t0.AddSeconds(5), "game.exe", "게임", "g"),
            new(t0.AddSeconds(6), "explorer.exe", null, null), new(t0.AddSeconds(7), "game.exe", "게임", "g")
        };

        Assert.Empty(samples.SelectMany(agg.Add));
        // The one-second explorer sample between game samples is absorbed, leaving one game
        // segment from 0 to 9.
        Assert.Equal(new ActivitySegment(t0, t0.AddSeconds(9), "game.exe", "게임", "g"), Assert.Single(agg.Flush(t0.AddSeconds(9))));
    }

    [Fact]
    public void Grace_holds_a_match_past_the_limit_up_to_the_cap()
    {
        // night is a Rest block and class is a Schedule block; their kinds decide which locks
        // grace may hold.
        var s = With(Rule("rest", RuleMode.Block, 22, 7), Rule("class", RuleMode.Block, 9, 12, RuleKind.Schedule));
        var now = At(16, 15);
        var limit = new Decision(true, LockReason.DailyLimitUsed, null, null);

        // Being in a match when the daily limit hits starts grace at now. The 40 minutes come from
        // the cap that With's settings carry.
        var held = MatchGrace.Evaluate(s, limit, true, now, new GraceState(null, false, true));
        Assert.Equal(new GraceDecision(true, TimeSpan.FromMinutes(40), false, new GraceState(now, false, true)), held);
        // A Rest-kind block window is held just like the limit.
        Assert.True(MatchGrace.Evaluate(s, new Decision(true, LockReason.InBlockWindow, null, "rest"), true, now, held.Next).HoldLock);

        // At the 40-minute cap the lock is released and grace is marked as used.
        var capped = MatchGrace.Evaluate(s, limit, true, now.AddMinutes(40), held.Next);
        Assert.Equal((false, true), (capped.HoldLock, capped.Next.GraceUsedForThisLock));
        // Once grace is used up it does not start again for the same lock.
        Assert.False(MatchGrace.Evaluate(s, limit, true, now.AddMinutes(41), capped.Next).HoldLock);
        // Leaving the match ends grace early and still marks it used.
        Assert.True(MatchGrace.Evaluate(s, limit, false, now.AddMinutes(1), held.Next).Next.GraceUsedForThisLock);

        // A forced lock and a Schedule-kind block are never held, and a cap of 0 turns grace off.
        Assert.False(MatchGrace.Evaluate(s, new Decision(true, LockReason.ForceLocked, null, null), true, now, held.Next).HoldLock);
        Assert.False(MatchGrace.Evaluate(s, new Decision(true, LockReason.InBlockWindow, null, "class"), true, now, held.Next).HoldLock);
        Assert.False(MatchGrace.Evaluate(s with { MaxGraceMinutes = 0 }, limit, true, now, held.Next).HoldLock);
    }

    [Fact]
    public void Grace_notes_a_new_match_near_the_end_and_finds_league()
    {
        var none = new GraceState(null, false, false);
        var nearEnd = new Decision(false, LockReason.None, TimeSpan.FromMinutes(10), null);

        // A match that starts with 10 minutes left is flagged. It is not flagged if the player was
        // already in a match, or with 20 minutes left.
        Assert.True(MatchGrace.Evaluate(With(), nearEnd, true, At(16, 15), none).NewMatchNearEnd);
        Assert.False(MatchGrace.Evaluate(With(), nearEnd, true, At(16, 15), none with { WasInMatch = true }).NewMatchNearEnd);
        Assert.False(MatchGrace.Evaluate(With(), nearEnd with { Remaining = TimeSpan.FromMinutes(20) }, true, At(16, 15), none).NewMatchNearEnd);

        // Process names are compared without case; the client process alone does not count as a
        // match.
        Assert.True(MatchGrace.IsLolInMatch(new[] { "explorer.exe", "league of legends.exe" }));
        Assert.False(MatchGrace.IsLolInMatch(new[] { "LeagueClient.exe" }));
    }

    [Fact]
    public void Settings_json_round_trips_and_falls_back_to_the_preset()
    {
        // Positional order: weekday limit, weekend limit, schedule switch, rules, game limits,
        // then grace cap.
        var s = new Settings(45, 200, false,
            new[] { Rule("study", RuleMode.Allow, 16, 18, RuleKind.Schedule, RuleDays.Weekday | RuleDays.Saturday) },
            new[] { new GameLimit("lol", 30, true) }, 15);

        var back = SettingsJson.Deserialize(SettingsJson.Serialize(s));
        Assert.Equal((s.WeekdayLimitMinutes, s.WeekendLimitMinutes, s.ScheduleEnabled, s.MaxGraceMinutes),
            (back.WeekdayLimitMinutes, back.WeekendLimitMinutes, back.ScheduleEnabled, back.MaxGraceMinutes));
        Assert.Equal(s.Rules, back.Rules);
        Assert.Equal(s.GameLimits, back.GameLimits);

        var preset = AgePresets.For(AgeGroup.Elementary456);
        // Malformed JSON, or a root that is not an object, falls back to the Elementary456 preset.
        Assert.Equal(preset.WeekdayLimitMinutes, SettingsJson.Deserialize("{ broken").WeekdayLimitMinutes);
        Assert.Equal(preset.Rules, SettingsJson.Deserialize("[1, 2]").Rules);

        var partial = SettingsJson.Deserialize("""{"weekdayLimitMinutes": 5000, "rules": [{"id": "x", "start": "7:00", "end": "08:00"}, {"id": "y", "start": "09:00", "end": "10:00"}]}""");
        // 5000 weekday minutes is clamped to 1440, the minutes in a day, and the missing weekend
        // value comes from the preset.
        Assert.Equal((1440, preset.WeekendLimitMinutes), (partial.WeekdayLimitMinutes, partial.WeekendLimitMinutes));
        // Rule x is dropped because its start time "7:00" lacks a leading zero. y is kept with an
        // empty name, Allow mode, all days, enabled and the Schedule kind.
        Assert.Equal(new TimeRule("y", "", RuleMode.Allow, new TimeOnly(9, 0), new TimeOnly(10, 0), RuleDays.All, true, RuleKind.Schedule), Assert.Single(partial.Rules));
    }

    [Fact]
    public void Ipc_lines_round_trip_and_unknown_lines_are_null()
    {
        var sample = new AgentSample(At(16, 15), "chrome.exe", "숙제", 42, "https://youtube.com/shorts/x");
        var line = IpcJson.ToLine(sample);
        // Each message must fit on one line, because a line is the unit that FromLine reads.
        Assert.DoesNotContain('\n', line);
        Assert.Equal(sample, IpcJson.FromLine(line));

        // The result is cast back to ServiceState, and the named RuleKind survives the round trip.
        var state = (ServiceState)IpcJson.FromLine(IpcJson.ToLine(new ServiceState(true, LockReason.InBlockWindow, null, At(16, 15), RuleKind: RuleKind.Rest)))!;
        Assert.Equal((true, LockReason.InBlockWindow, RuleKind.Rest), (state.Locked, state.Reason, state.RuleKind));

        // The type field selects the record; an unknown type, text that is not JSON, or a line
        // longer than maxLength all give null.
        Assert.Equal(new AgentExtensionRequest(15), IpcJson.FromLine("""{"type":"extension_request","Minutes":15}"""));
        Assert.Null(IpcJson.FromLine("""{"type":"bye"}"""));
        Assert.Null(IpcJson.FromLine("not json"));
        Assert.Null(IpcJson.FromLine(line, maxLength: 10));
    }

    [Fact]
    public void Account_guard_refuses_each_unsafe_demotion()
    {
        // The third flag marks an admin (Guest is refused as already a standard user). OldAdmin's
        // second flag is false.
        var accounts = new[]
        {
            new LocalAccount("Mom", true, true), new LocalAccount("Kid", true, true),
            new LocalAccount("Guest", true, false), new LocalAccount("OldAdmin", false, true)
        };

        // Account names are matched without case.
        Assert.Null(AccountGuard.WhyCannotDemote(accounts, "Mom", "kid"));
        Assert.Contains("비어", AccountGuard.WhyCannotDemote(accounts, "Mom", " "));
        Assert.Contains("찾을 수 없습니다", AccountGuard.WhyCannotDemote(accounts, "Mom", "Nobody"));
        // The account running setup cannot be demoted, even when the case differs.
        Assert.Contains("현재 설치를 실행 중인", AccountGuard.WhyCannotDemote(accounts, "KID", "Kid"));
        Assert.Contains("이미 일반 사용자", AccountGuard.WhyCannotDemote(accounts, "Mom", "Guest"));
        // Without Mom, demoting Kid would leave only OldAdmin, which does not count as a remaining
        // admin.
        Assert.Contains("관리자 계정이 남지 않습니다", AccountGuard.WhyCannotDemote(accounts[1..], "Guest", "Kid"));
    }

    [Fact]
    public void Shortform_knows_the_shortform_surfaces_and_where_to_send_instead()
    {
        // The scheme is optional and subdomains are accepted.
        Assert.True(Shortform.IsShortformUrl("https://www.youtube.com/shorts/abc"));
        Assert.True(Shortform.IsShortformUrl("m.youtube.com/shorts"));
        Assert.True(Shortform.IsShortformUrl("https://vm.tiktok.com/"));
        Assert.True(Shortform.IsShortformUrl("http://instagram.com/reel/xyz"));
        // The marker must be the path segment itself: a query value or a longer segment does not
        // count, and neither does an ftp scheme.
        Assert.False(Shortform.IsShortformUrl("https://youtube.com/watch?v=shorts"));
        Assert.False(Shortform.IsShortformUrl("https://youtube.com/shortsx"));
        Assert.False(Shortform.IsShortformUrl("https://instagram.com/p/1"));
        Assert.False(Shortform.IsShortformUrl("ftp://tiktok.com/"));
        // A URL past 2048 characters is rejected even on a short-form host.
        Assert.False(Shortform.IsShortformUrl("https://tiktok.com/" + new string('a', 2048)));

        // Redirects go to the service's home page, and null gets a blank page.
        Assert.Equal("https://www.youtube.com/", Shortform.SafeRedirectFor("https://youtube.com/shorts/abc"));
        Assert.Equal("https://www.instagram.com/", Shortform.SafeRedirectFor("instagram.com/reels"));
        Assert.Equal("about:blank", Shortform.SafeRedirectFor(null));
    }
}
