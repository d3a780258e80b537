using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Server;
using UnityEngine;
using Xunit;

/// <summary>
/// The app signed in to a fresh server stand-in, in the lobby; a 5x5 level with a hero tile.
/// </summary>
static class TestLevel
{
    public static GameServer Start(GameServer server = null, string prefs = null)
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        // the app's statics outlive a reset: a new run signs in again and takes clicks at once
        typeof(app).GetField("_AppInit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(app).GetField("last_click", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        app.started = false;
        string data = Server.Program.FindData();
        if (server == null)
        {
            server = new GameServer(0, data);
            server.Start();
        }
        Scenes.Setup(server.Address, prefs ?? Path.Combine(Path.GetTempPath(), "test-prefs-" + Guid.NewGuid().ToString("N")), data);
        Engine.LoadScene("scene_app");
        Assert.True(Engine.RunUntil(() => UnityEngine.Object.FindObjectsOfType<game_main>().Length > 0, 30f));
        // initUser of a new account asks for the hero (app_sync); let that round trip end
        Engine.RunUntil(() => server.Users.Values.Any(u => u.Hero != null), 10f);
        Engine.RunFor(1f);
        return server;
    }

    // the player's hero at 1,1 and a soldier at 4,0; an enemy at 0,4
    public static game_level Load()
    {
        string unit = ",\"model\":\"Soldier_a_a_a_a_none_Handgun\",\"entity_health\":5,\"entity_health_full\":5,\"entity_move_range\":3,"
            + "\"entity_move_range_with_weapon\":2,\"entity_weapon_type\":\"bullet\",\"entity_weapon_mode\":\"damage\",\"entity_weapon_range_min\":1,"
            + "\"entity_weapon_range_max\":2,\"entity_weapon_force_min\":1,\"entity_weapon_force_max\":2";
        var tiles = Enumerable.Range(0, 25).Select(i =>
        {
            int x = i % 5, y = i / 5;
            string what = x == 1 && y == 1 ? ",\"unit\":\"Player\",\"entity_hero\":1"
                : x == 4 && y == 0 ? ",\"unit\":\"Player\"" + unit
                : x == 0 && y == 4 ? ",\"unit\":\"Enemy\"" + unit : "";
            return "{\"x\":" + x + ",\"y\":" + y + ",\"ground\":\"grass\"" + what + "}";
        });
        app.LoadLevelByData("{\"id\":9001,\"width\":5,\"height\":5,\"tiles\":[" + string.Join(",", tiles) + "]}");
        Assert.True(Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.game_started, 10f));
        Engine.RunFor(1.5f);
        return app.instance.current_level;
    }

    public static Vector2 Screen(game_level level, int x, int y)
    {
        var p = level.cam.CameraPlayer.WorldToScreenPoint(level.get_tile(x, y).transform.position);
        return new Vector2(p.x, p.y);
    }

    public static void Tap(game_level level, int x, int y)
    {
        Engine.Tap(Screen(level, x, y));
        Engine.RunFor(0.5f);
    }
}
