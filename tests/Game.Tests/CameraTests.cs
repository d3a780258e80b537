using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Server;
using UnityEngine;
using Xunit;

// game_camera: the view, and taps on the board that play a turn.
public class CameraTests
{
    static game_camera LevelCamera()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        var go = new GameObject("GameCamera");
        go.SetActive(false);
        var cam = go.AddComponent<game_camera>();
        cam.CameraPlayer = new GameObject("CameraPlayer").AddComponent<Camera>();
        go.SetActive(true);
        cam.ResetCameraToLevel();
        cam.SetBounds(10, 8);
        return cam;
    }

    static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.05f, got + " is not " + want);

    [Fact]
    public void FocusBringsTheViewCentreToThePointOnTheBoard()
    {
        var cam = LevelCamera();
        cam.Focus(new Vector3(3, 0, -2), 0.5f);
        Engine.RunFor(1f);
        Near(new Vector3(3, 0, -2), cam.getCenter());

        // past the board's edge the view stops at the edge
        cam.Focus(new Vector3(20, 0, 0), 0.5f);
        Engine.RunFor(1f);
        Near(new Vector3(5, 0, 0), cam.getCenter());
    }

    [Fact]
    public void RotateTurnsTheViewAroundTheBoardCentre()
    {
        var cam = LevelCamera();
        cam.Focus(new Vector3(3, 0, -2), 0f);
        cam.Rotate(90);
        Engine.RunFor(1f);
        Near(Quaternion.Euler(0, 90, 0) * new Vector3(3, 0, -2), cam.getCenter());
        var forward = cam.CameraPlayer.transform.forward;
        Near(Vector3.right, new Vector3(forward.x, 0, forward.z).normalized);
    }

    [Fact]
    public void TapsSelectAUnitAndMoveIt()
    {
        var server = TestLevel.Start();
        try
        {
            var level = TestLevel.Load();
            var unit = level.get_tile(4, 0).tile_entity;
            Assert.False(unit.selected);
            TestLevel.Tap(level, 4, 0);
            Assert.True(unit.selected);
            TestLevel.Tap(level, 4, 2);
            Assert.True(Engine.RunUntil(() => unit.tile == level.get_tile(4, 2), 5f));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void ADragMovesTheViewAndDoesNotClick()
    {
        var server = TestLevel.Start();
        try
        {
            var level = TestLevel.Load();
            var unit = level.get_tile(4, 0).tile_entity;
            var centre = level.cam.getCenter();
            var p = TestLevel.Screen(level, 4, 0);
            Engine.MouseDown(p);
            Engine.Frame();
            Engine.MouseMove(p + new Vector2(-200, 0));
            Engine.Frame();
            Engine.MouseUp(p + new Vector2(-200, 0));
            Engine.RunFor(0.5f);
            Assert.False(unit.selected);
            Assert.True(Vector3.Distance(centre, level.cam.getCenter()) > 1f);
        }
        finally { server.Stop(); }
    }
}

/// <summary>
/// The app signed in to a fresh server stand-in, in the lobby; a 5x5 level with a hero tile.
/// </summary>
static class TestLevel
{
    public static GameServer Start()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        // the app's statics outlive a reset: a new run signs in again and takes clicks at once
        typeof(app).GetField("_AppInit", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(app).GetField("last_click", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        app.started = false;
        string data = Path.GetFullPath(Path.Combine(Here(), "..", "..", "data"));
        var server = new GameServer(0, data);
        server.Start();
        Scenes.Setup("http://127.0.0.1:" + server.Port, Path.Combine(Path.GetTempPath(), "test-prefs-" + Guid.NewGuid().ToString("N")), data);
        Engine.LoadScene("scene_app");
        Assert.True(Engine.RunUntil(() => UnityEngine.Object.FindObjectsOfType<game_main>().Length > 0, 30f));
        // initUser of a new account asks for the hero (app_sync); let that round trip end
        Engine.RunUntil(() => server.Users.Values.Any(u => u.Hero != null), 10f);
        Engine.RunFor(1f);
        return server;
    }

    static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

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
