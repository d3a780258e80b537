using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Facebook.Unity;
using Server;
using UnityEngine;
using Xunit;

// Faults of issue 12, each through the job that rests on it: stored user data on a reload or reset (1, 2; the
// reset with job 3's blocked account), the inbox message (3, 5), a lost battle link (8), next unit (10), the
// computer's turns (11, 13); of issue 15: the counters after a reset (1), a rescue (2), the online opponent (3, 4).
public class FaultTests
{
    // a handgun soldier of the side, of health 1, whose shot kills
    static string Unit(string side) => TestLevel.Unit(side, 1, 1, 3, 2, 5, 5);

    static List<JsonObject> Log(game_level level) =>
        JsonNode.Parse(level.log.save_all(false))["rows"].AsArray().Select(r => r.AsObject()).ToList();

    [Fact]
    public void ASignInAsAnotherAccountClearsTheOldUsersData() => TestLevel.Run(server =>
    {
        // the Facebook id belongs to another account: the reply signs in as that one (app_reload, new apptoken)
        var other = new User { Id = 2, Token = "2-abc", UserToken = "2-cba", Name = "Other", Image = "", FacebookId = "77" };
        server.Users[other.Token] = other;
        vars.booster("duplicator", 2);
        app.call(new Dictionary<string, string> { ["action"] = "facebookConnect", ["facebook_id"] = "77" });
        Assert.True(Engine.RunUntil(() => other.Platform != "", 10f));
        Engine.RunFor(1f);
        Assert.Equal("2-abc", vars.apptoken());
        Assert.Equal(0, vars.booster("duplicator"));
    });

    // job 3: a new account is asked for its device info (request_info); a blocked one stops before the lobby
    [Fact]
    public void AnAppResetZeroesTheBoosterCountsAndABlockedAccountStopsBeforeTheLobby() => TestLevel.Run(server =>
    {
        Assert.Contains("SystemInfo/deviceModel", server.Users.Values.Single().Info);
        var box = new game_product();
        box.load_by_id("16");  // one of each booster
        box.consume();
        Assert.Equal(1, vars.booster("snatcher"));
        // an account the server no longer holds: app_reset, then a new sign-in
        server.Blocked = true;
        server.Users.Clear();
        TestLevel.Ping();
        Assert.True(Engine.RunUntil(() => server.Users.Count == 1, 10f));
        Engine.RunFor(5f);
        Assert.True(app.ui.loader.gameObject.activeSelf);  // no lobby behind the loader
        Assert.Equal(1f, app.ui.loader.rend.alpha);
        Assert.Contains("SystemInfo/deviceModel", server.Users.Values.Single().Info);
        foreach (var name in new[] { "duplicator", "medibomber", "terminator", "exterminator", "groundster", "snatcher" })
            Assert.Equal(0, vars.booster(name));
    });

    [Fact]
    public void AMessagePulsesOnlyOnArrivalAndASecondActionPressDoesNothing() => TestLevel.Run(server =>
    {
        var msg = app.ui.message;
        server.Users.Values.Single().Message = JsonNode.Parse("{\"subject\":\"News\",\"body\":\"Hello\",\"action\":\"none\",\"created\":\"2024-01-02 03:04:05\"}").AsObject();
        TestLevel.Ping();
        // it arrives, pulses and opens itself; the view counted then is no new arrival
        Assert.True(Engine.RunUntil(() => msg.message_body.text == "Hello", 5f));
        float biggest = 0;
        Engine.RunUntil(() => { biggest = Math.Max(biggest, msg.MessageIcon.transform.localScale.x); return false; }, 1f);
        Assert.Equal(1f, biggest);

        int actions() => FB.AppEvents.Count(e => e.name == "Message" && e.parameters.ContainsKey("Action"));
        int before = actions();
        msg.button_action();
        msg.button_action();
        Assert.Equal(before + 1, actions());
        Assert.Equal("", vars.message());
    });

    [Fact]
    public void ALinkLostBeforeTheOpponentCameLetsTheComputerPlay() => TestLevel.Run(server =>
    {
        bool joined = false;
        Action<string> room = l => joined |= l.StartsWith("HOST IS TEAM");
        Engine.Logged += room;
        try
        {
            server.MatchWait[0] = 600;  // no wait runs out meanwhile
            app.LoadLevel("4", "arena", "0", "", "random");
            TestLevel.Until(() => joined, 10f);
            var level = app.instance.current_level;
            Assert.False(level.game_started);
            server.Stop();  // the relay goes, and the link with it
            TestLevel.Until(() => level.game_started, 5f);
            Assert.Single(level.players, p => p.human);
        }
        finally { Engine.Logged -= room; }
    });

    [Fact]
    public void NextUnitVisitsEveryReadyUnitInEachLap() => TestLevel.Run(_ =>
    {
        var level = TestLevel.Board(5, 5, new[] { (0, 0, Unit("Player")), (2, 0, Unit("Player")), (4, 0, Unit("Player")), (4, 2, Unit("Player")), (0, 4, Unit("Enemy")) });
        var selected = typeof(game_level).GetField("selected_entity", BindingFlags.NonPublic | BindingFlags.Instance);
        var seen = new List<game_entity>();
        for (int i = 0; i < 8; i++)
        {
            seen.Add((game_entity)selected.GetValue(level));
            level.button_next_entity();
            Engine.RunFor(0.2f);
        }
        foreach (var unit in level.GetPlayerByTeam(1).entities)
            Assert.Equal(2, seen.Count(e => e == unit));
    });

    [Fact]
    public void TheComputerAttacksFromWhereItStandsWithoutAMove() => TestLevel.Run(_ =>
    {
        // side by side on a 1x2 board: the player skips, the enemy has nowhere to move and fires
        var level = TestLevel.Board(1, 2, new[] { (0, 0, Unit("Player")), (0, 1, Unit("Enemy")) });
        level.button_unit_skip();
        TestLevel.Until(() => Log(level).Any(r => (string)r["action"] == "entity.weapon"), 10f);  // the computer thinks on its own thread
        Assert.DoesNotContain(Log(level), r => (string)r["action"] == "entity.move");
        Assert.Equal("", (string)Log(level).Single(r => (string)r["action"] == "entity.weapon")["text"]);
    });

    [Fact]
    public void AComputerAgainstComputerLevelEnds() => TestLevel.Run(_ =>
    {
        // both sides computer: the first shot wins, and the admin level says so
        TestLevel.Board(1, 2, new[] { (0, 0, Unit("Player")), (0, 1, Unit("Enemy")) }, "", new Hashtable { { "level_owner_side_a", -1 }, { "level_owner_side_b", -1 } });
        TestLevel.Until(() => app.ui.TurnDescription.text.StartsWith("Game Over"));
    });

    [Fact]
    public void TheCounterShowsTheBalanceOfANewSignInAtOnce() => TestLevel.Run(server =>
    {
        server.Users.Values.Single().Wallet["cash"] = 500;
        TestLevel.Ping();
        TestLevel.Until(() => app.ui.counter_cash.value_text.text == "500");
        Engine.RunFor(10f);  // the lobby grows old
        server.Users.Clear();  // app_reset: a new sign-in, with no cash, reloads the lobby
        TestLevel.Ping();
        TestLevel.Until(() => server.Users.Count == 1 && vars.cash() == 0);
        Engine.RunFor(2f);
        Assert.Equal("0", app.ui.counter_cash.value_text.text);
    });

    [Fact]
    public void RescuingTheLastUnitWins() => TestLevel.Run(_ =>
    {
        var level = TestLevel.Board(1, 4, new[] { (0, 0, Unit("Player")), (0, 1, ",\"rescue\":1"), (0, 3, Unit("Enemy")) },
            ",\"rules\":[{\"action\":\"rescue\",\"x\":0,\"y\":0,\"team\":1},{\"action\":\"protect\",\"x\":0,\"y\":0,\"team\":1}]");  // as level 2
        TestLevel.Tap(level, 0, 1);
        TestLevel.Until(() => app.ui.TurnDescription.text.StartsWith("Game Over"));
        Assert.Equal("Game Over / Mission completed / You won", app.ui.TurnDescription.text);
    });

    // a random opponent is kept as a friend; its row starts a private match, and "other opponent" leaves that room
    [Fact]
    public void AnOpponentIsKeptAsAFriendAndOtherOpponentLeavesTheRoom() => TestLevel.Run(server =>
    {
        server.MatchWait[0] = 60;
        var other = BattleTests.Open(server, "battle_4_" + vars.bundleversion());
        var level = BattleTests.Play(() => app.ui.level_dialog.show_start_random_match("4"));
        BattleTests.Ready(other, level);
        BattleTests.Send(other, "player.userimage", text: server.Address + server.ServicePath + "images/other.png");
        TestLevel.Until(() => vars.get_friends().Count == 1);
        Assert.Equal("Other", (string)vars.get_friend("other")["name"]);
        other.Close();

        app.ui.friends.Show("4");
        var row = app.ui.friends.items_container.GetComponentsInChildren<game_ui_friends_item>().Single();
        level = BattleTests.Play(row.button_clicked);
        TestLevel.Until(() => app.ui.matching.user_name.text == "Other");  // the name the friend was kept under
        TestLevel.Until(() => app.ui.matching.button_other.activeSelf);
        app.ui.matching.button_other_clicked();
        TestLevel.Until(() => level.game_started);
        Engine.RunFor(1f);
        BattleTests.Open(server, "friend_" + server.Users.Values.Single().UserToken + "_1").Close();  // a room of its own
    });
}
