using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Facebook.Unity;
using Server;
using UnityEngine;
using Xunit;

/// <summary>
/// What the tests share: the app signed in to a fresh server stand-in, in the lobby; levels built from data;
/// panels; waits in real time; the relay's frames.
/// </summary>
static class TestLevel
{
    static readonly List<string> folders = new List<string>();

    static void Clean()
    {
        foreach (var d in folders)
            try { Directory.Delete(d, true); } catch (IOException) { }  // never made, or a write on another thread under way
        folders.Clear();
    }

    /// The engine reset, frames of 0.05 s, PlayerPrefs in prefs or in a new folder (deleted by End or the next Blank).
    public static void Blank(string prefs = null)
    {
        if (prefs == null)
        {
            Clean();
            folders.Add(prefs = Path.Combine(Path.GetTempPath(), "test-prefs-" + Guid.NewGuid().ToString("N")));
        }
        Engine.PersistentDataPath = prefs;
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
    }

    static GameServer NewServer()
    {
        var server = new GameServer(0, Server.Program.FindData());
        server.Start();
        return server;
    }

    public static GameServer Start(GameServer server = null, string prefs = null)
    {
        Blank(prefs);
        // the app's statics outlive a reset: a new run signs in again and takes clicks at once
        typeof(app).GetField("_AppInit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(app).GetField("last_click", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        app.started = false;
        server ??= NewServer();
        Scenes.Setup(server.Address, Engine.PersistentDataPath, Server.Program.FindData());
        Engine.LoadScene("scene_app");
        Assert.True(Engine.RunUntil(() => UnityEngine.Object.FindObjectsOfType<game_main>().Length > 0, 30f));
        // initUser of a new account asks for the hero (app_sync); let that round trip end
        Engine.RunUntil(() => server.Users.Values.Any(u => u.Hero != null), 10f);
        Engine.RunFor(1f);
        return server;
    }

    /// A test on the app signed in (Start) to server or a new one; End however it ends.
    public static void Run(Action<GameServer> job, GameServer server = null)
    {
        server ??= NewServer();
        try { job(Start(server)); }
        finally { End(server); }
    }

    /// After a test: the server stopped, the Facebook stand-in signed out, the PlayerPrefs folders deleted.
    public static void End(GameServer server = null)
    {
        server?.Stop();
        FB.LogOut();
        Clean();
    }

    public static void Ping() => app.call(new Dictionary<string, string> { ["action"] = "ping" });

    /// Frames until cond, within seconds of real time, each with a moment for other threads (the relay, a listener).
    public static void Until(Func<bool> cond, float seconds = 20f)
    {
        var clock = Stopwatch.StartNew();
        while (!cond())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "not within " + seconds + " s");
            Engine.Frame();
            Thread.Sleep(2);
        }
    }

    /// The JSON of a tile's unit: a handgun soldier of the side, health of full, move range (one less with the weapon),
    /// weapon range 1 to range, force.
    public static string Unit(string side, int health, int full, int move, int range, int force_min, int force_max) =>
        ",\"unit\":\"" + side + "\",\"model\":\"Soldier_a_a_a_a_none_Handgun\",\"entity_health\":" + health + ",\"entity_health_full\":" + full
        + ",\"entity_move_range\":" + move + ",\"entity_move_range_with_weapon\":" + (move - 1) + ",\"entity_weapon_type\":\"bullet\",\"entity_weapon_mode\":\"damage\""
        + ",\"entity_weapon_range_min\":1,\"entity_weapon_range_max\":" + range + ",\"entity_weapon_force_min\":" + force_min + ",\"entity_weapon_force_max\":" + force_max;

    /// A w x h grass level by data (as the admin loads one) with the units on their tiles and the level's other fields, started.
    public static game_level Board(int w, int h, (int x, int y, string unit)[] units, string fields = "", Hashtable extra = null)
    {
        var tiles = Enumerable.Range(0, w * h).Select(i => "{\"x\":" + i % w + ",\"y\":" + i / w + ",\"ground\":\"grass\""
            + units.FirstOrDefault(u => u.x == i % w && u.y == i / w).unit + "}");
        app.LoadLevelByData("{\"id\":9001,\"width\":" + w + ",\"height\":" + h + fields + ",\"tiles\":[" + string.Join(",", tiles) + "]}", extra);
        Assert.True(Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.game_started, 10f));
        Engine.RunFor(1.5f);
        return app.instance.current_level;
    }

    // the player's hero at 1,1 and a soldier at 4,0; an enemy at 0,4
    public static game_level Load() => Board(5, 5, new[] { (1, 1, ",\"unit\":\"Player\",\"entity_hero\":1"),
        (4, 0, Unit("Player", 5, 5, 3, 2, 1, 2)), (0, 4, Unit("Enemy", 5, 5, 3, 2, 1, 2)) });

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

    /// A panel of the game's own type on its object, its Unity fields filled as the scene holds them.
    public static T Panel<T>(string name) where T : MonoBehaviour
    {
        var go = new GameObject(name);
        var panel = go.AddComponent<T>();
        Engine.Fill(go);
        return panel;
    }

    /// A frame of the relay, as game_battle writes it: packdata(json) + "^@^".
    public static void Write(TcpClient c, JsonObject m)
    {
        var bytes = Encoding.ASCII.GetBytes(helper.packdata(m.ToJsonString()) + "^@^");
        c.GetStream().Write(bytes, 0, bytes.Length);
    }

    public static JsonObject Read(TcpClient c)
    {
        var frame = new StringBuilder();
        while (!frame.ToString().EndsWith("^@^")) frame.Append((char)c.GetStream().ReadByte());
        return JsonNode.Parse(helper.unpackdata(frame.ToString(0, frame.Length - 3))).AsObject();
    }
}
