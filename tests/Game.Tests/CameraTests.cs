using System.Linq;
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

    // the first tap selects the soldier (the hero, out of reach of 4,2, is selected at the start), the second moves it
    [Fact]
    public void TapsSelectAUnitAndMoveIt() => TestLevel.Run(_ =>
    {
        var level = TestLevel.Load();
        var unit = level.get_tile(4, 0).tile_entity;
        TestLevel.Tap(level, 4, 0);
        TestLevel.Tap(level, 4, 2);
        Assert.True(Engine.RunUntil(() => unit.tile == level.get_tile(4, 2), 5f));
    });

    // a drag from the soldier moves the view; had its release clicked, the soldier would be selected and the tap would move it
    [Fact]
    public void ADragMovesTheViewAndDoesNotClick() => TestLevel.Run(_ =>
    {
        var level = TestLevel.Load();
        var unit = level.get_tile(4, 0).tile_entity;
        var centre = level.cam.getCenter();
        var p = TestLevel.Screen(level, 4, 0);
        Engine.MouseDown(p);
        Engine.Frame();
        Engine.MouseMove(p + new Vector2(-60, 0));
        Engine.Frame();
        Engine.MouseUp(p + new Vector2(-60, 0));
        Engine.RunFor(0.5f);
        Assert.True(Vector3.Distance(centre, level.cam.getCenter()) > 0.5f);
        TestLevel.Tap(level, 4, 2);
        Engine.RunFor(2f);
        Assert.Equal(level.get_tile(4, 0), unit.tile);
    });
}
