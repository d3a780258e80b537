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

// Faults of issue 12, each through the job that rests on it: stored user data on a reload or reset (1, 2),
// the inbox message (3, 5), a lost battle link (8), next unit (10), the computer's turns (11, 13).
public class FaultTests
{
    static string Unit(int x, int y, string side) => "{\"x\":" + x + ",\"y\":" + y + ",\"ground\":\"grass\",\"unit\":\"" + side + "\""
        + ",\"model\":\"Soldier_a_a_a_a_none_Handgun\",\"entity_health\":1,\"entity_health_full\":1,\"entity_move_range\":3,\"entity_move_range_with_weapon\":2,"
        + "\"entity_weapon_type\":\"bullet\",\"entity_weapon_mode\":\"damage\",\"entity_weapon_range_min\":1,\"entity_weapon_range_max\":2,"
        + "\"entity_weapon_force_min\":5,\"entity_weapon_force_max\":5}";

    // a w x h grass level by data (as the admin loads one), started
    static game_level Level(int w, int h, string[] units, Hashtable extra = null)
    {
        var tiles = Enumerable.Range(0, w * h).Select(i => "{\"x\":" + i % w + ",\"y\":" + i / w + ",\"ground\":\"grass\"}").Concat(units);
        app.LoadLevelByData("{\"id\":9002,\"width\":" + w + ",\"height\":" + h + ",\"tiles\":[" + string.Join(",", tiles) + "]}", extra);
        Assert.True(Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.game_started, 10f));
        Engine.RunFor(1.5f);
        return app.instance.current_level;
    }

    static List<JsonObject> Log(game_level level) =>
        JsonNode.Parse(level.log.save_all(false))["rows"].AsArray().Select(r => r.AsObject()).ToList();

    // frames paced by the clock, for work on another thread (the battle's link)
    static bool RealWait(Func<bool> cond, float seconds)
    {
        var w = System.Diagnostics.Stopwatch.StartNew();
        while (!cond()) { if (w.Elapsed.TotalSeconds > seconds) return false; Engine.Frame(); System.Threading.Thread.Sleep(20); }
        return true;
    }

    static void Ping() => app.call(new Dictionary<string, string> { ["action"] = "ping" });

    [Fact]
    public void ASignInAsAnotherAccountClearsTheOldUsersData()
    {
        var server = TestLevel.Start();
        try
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
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void AnAppResetZeroesTheBoosterCounts()
    {
        var server = TestLevel.Start();
        try
        {
            var box = new game_product();
            box.load_by_id("16");  // one of each booster
            box.consume();
            Assert.Equal(1, vars.booster("snatcher"));
            // an account the server no longer holds: app_reset, then a new sign-in
            server.Users.Clear();
            Ping();
            Assert.True(Engine.RunUntil(() => server.Users.Count == 1, 10f));
            Engine.RunFor(1f);
            foreach (var name in new[] { "duplicator", "medibomber", "terminator", "exterminator", "groundster", "snatcher" })
                Assert.Equal(0, vars.booster(name));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void AMessagePulsesOnlyOnArrivalAndASecondActionPressDoesNothing()
    {
        var server = TestLevel.Start();
        try
        {
            var msg = app.ui.message;
            server.Users.Values.Single().Message = JsonNode.Parse("{\"subject\":\"News\",\"body\":\"Hello\",\"action\":\"none\",\"created\":\"2024-01-02 03:04:05\"}").AsObject();
            Ping();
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
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void ALinkLostBeforeTheOpponentCameLetsTheComputerPlay()
    {
        var server = TestLevel.Start();
        bool joined = false;
        Action<string> room = l => joined |= l.StartsWith("HOST IS TEAM");
        Engine.Logged += room;
        try
        {
            server.MatchWait[0] = 600;  // no wait runs out meanwhile
            app.LoadLevel("4", "arena", "0", "", "random");
            Assert.True(RealWait(() => joined, 10f));
            var level = app.instance.current_level;
            Assert.False(level.game_started);
            server.Stop();  // the relay goes, and the link with it
            Assert.True(RealWait(() => level.game_started, 5f));
            Assert.Single(level.players, p => p.human);
        }
        finally { Engine.Logged -= room; server.Stop(); }
    }

    [Fact]
    public void NextUnitVisitsEveryReadyUnitInEachLap()
    {
        var server = TestLevel.Start();
        try
        {
            var level = Level(5, 5, new[] { Unit(0, 0, "Player"), Unit(2, 0, "Player"), Unit(4, 0, "Player"), Unit(4, 2, "Player"), Unit(0, 4, "Enemy") });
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
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void TheComputerAttacksFromWhereItStandsWithoutAMove()
    {
        var server = TestLevel.Start();
        try
        {
            // side by side on a 1x2 board: the player skips, the enemy has nowhere to move and fires
            var level = Level(1, 2, new[] { Unit(0, 0, "Player"), Unit(0, 1, "Enemy") });
            level.button_unit_skip();
            Assert.True(Engine.RunUntil(() => Log(level).Any(r => (string)r["action"] == "entity.weapon"), 10f));
            Assert.DoesNotContain(Log(level), r => (string)r["action"] == "entity.move");
            Assert.Equal("", (string)Log(level).Single(r => (string)r["action"] == "entity.weapon")["text"]);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void AComputerAgainstComputerLevelEnds()
    {
        var server = TestLevel.Start();
        try
        {
            // both sides computer: the first shot wins, and the admin level says so
            Level(1, 2, new[] { Unit(0, 0, "Player"), Unit(0, 1, "Enemy") }, new Hashtable { { "level_owner_side_a", -1 }, { "level_owner_side_b", -1 } });
            Assert.True(Engine.RunUntil(() => app.ui.TurnDescription.text.StartsWith("Game Over"), 20f));
        }
        finally { server.Stop(); }
    }
}
