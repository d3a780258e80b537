using System.Linq;
using UnityEngine;
using Xunit;

// Job 13: a story level from data/, played by taps through game_camera against the computer.
public class LevelTests
{
    [Fact]
    public void AStoryLevelPlayedByTapsIsWonAndRaisesTheCampaign() => TestLevel.Run(server =>
    {
        // the hero carries a heavy rocket launcher (a hero weapon, as a product gives): one shot kills
        app.hero.set_weapon("RocketLauncher", "missile", "damage", 1, 10, 20, 20, 0);
        int campaign = vars.campaign_level(-1);
        app.LoadLevel("2", "story", "2");
        Assert.True(Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.game_started, 20f));
        var level = app.instance.current_level;
        app.ui.button_skip_story_click();

        // "Bridge": shoot the enemies with the hero, walk the engineer to the rescue tile
        var hero = level.level_entities.Single(e => e.hero);
        var engineer = level.level_entities.Single(e => e.team == 1 && !e.hero);
        var rescue = level.level_tiles.Single(t => t.rescue_times > 0);
        bool computer_played = false;
        for (int turn = 0; turn < 40 && !engineer.rescued; turn++)
        {
            // the player's turn (the computer's thinks on its own thread): the level takes taps
            TestLevel.Until(() =>
            {
                computer_played |= level.GetCurrentPlayer()?.team == -1;
                return level.cam.draggable && level.queue.Count == 0 && level.GetCurrentPlayer() == level.GetLocalPlayer();
            }, 60f);
            var enemy = level.level_entities.FirstOrDefault(e => e.alive && e.team == -1);
            if (enemy && !hero.turn_used_this_round)
            {
                Tap(level, hero.tile);
                Tap(level, enemy.tile, 0.25f);  // the tile's attack half
            }
            else if (!engineer.turn_used_this_round)
            {
                Tap(level, engineer.tile);
                Tap(level, level.level_tiles.Where(t => !t.tile_entity && !t.tile_unit && level.tile_distance(t, engineer.tile) <= engineer.entity_move_range)
                    .OrderBy(t => level.tile_distance(t, rescue)).First());
            }
            else
            {
                Tap(level, hero.tile);
                level.button_unit_skip();
            }
        }

        Assert.True(Engine.RunUntil(() => app.ui.level_dialog.gameObject.activeSelf, 10f));
        Assert.True(app.ui.level_dialog.win_text.activeSelf);
        Assert.True(computer_played);
        Assert.True(vars.campaign_level(-1) > campaign);
        Engine.RunFor(1f);  // the win's reports reach the server before it stops
    });

    // a fade stopped halfway by one the other way, and a second jolt during the first: the unit ends as it started
    [Fact]
    public void UnitsEndAsTheyStartedAfterAStoppedFadeOrOverlappingJolts() => TestLevel.Run(_ =>
    {
        string[] vehicles = { "APC4x4", "HeavyTank", "LightTank", "MissileLauncher" };
        var level = TestLevel.Board(4, 2, vehicles.Select((v, i) => (i, 0, TestLevel.Unit("Player", 5, 5, 2, 1, 1, 1).Replace("Soldier_a_a_a_a_none_Handgun", v)))
            .Append((0, 1, TestLevel.Unit("Enemy", 5, 5, 2, 1, 1, 1))).ToArray());
        var soldier = level.level_entities.Single(e => e.team == -1);
        soldier.action_fadeOut(1f);
        Engine.RunFor(0.5f);
        soldier.action_fadeIn(1f);
        Engine.RunFor(2f);
        Assert.All(soldier.GetComponentsInChildren<Renderer>(), r => Assert.Equal(1f, r.material.color.a));

        foreach (var unit in level.level_entities.Where(e => e.team == 1))
        {
            var turret = (Transform)unit.custom.GetType().GetField("turret").GetValue(unit.custom);
            unit.custom.GetType().GetField("turret_hit_curve").SetValue(unit.custom, new AnimationCurve(new Keyframe(0, 0, 0, 0), new Keyframe(0.5f, 1, 0, 0), new Keyframe(1, 0, 0, 0)));
            var angles = turret.localEulerAngles;
            unit.custom.action_hit();
            Engine.RunFor(0.25f);
            unit.custom.action_heal();
            Engine.RunFor(1f);
            Assert.Equal(angles, turret.localEulerAngles);
        }
    });

    static void Tap(game_level level, game_tile tile, float side = 0f)
    {
        var p = level.cam.CameraPlayer.WorldToScreenPoint(tile.transform.position + new Vector3(side, 0f, -side));
        Engine.Tap(new Vector2(p.x, p.y));
        Engine.RunFor(0.3f);
    }
}
