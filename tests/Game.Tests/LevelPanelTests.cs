/*
 * Drives a loaded level through the scene's game_ui buttons by name with Program.Call, the way the
 * host calls them, and checks the skip-story, objectives popup, camera centering, rotation and
 * next-unit behaviour. A second test renders thumbnails through game_screenshoot and checks their
 * size and the unit's props. Each test starts the server with TestLevel.Start and stops it in
 * finally.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Jobs 15 and 20: the level's own panels, pressed as the host's call does, and game_screenshoot's thumbnails.
public class LevelPanelTests
{
    /// <summary>
    /// Dropping the y part and normalizing compares camera directions on the ground plane, ignoring
    /// pitch.
    /// </summary>
    static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z).normalized;

    [Fact]
    public void LevelPanelsSkipTheStoryListTheObjectivesAndTurnTheView()
    {
        var server = TestLevel.Start();
        try
        {
            // "Outpost": a story of some 9 s, then rules kill 5,0, protect 3,4, take 1,2
            app.LoadLevel("1", "story", "1");
            // Wait up to 20 s for the level to exist and report game_started.
            Assert.True(Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.game_started, 20f));
            var level = app.instance.current_level;
            Program.Call("game_ui", "button_skip_story_click");
            // Skipping the story must bring up the bottom buttons, and then the local player's
            // turn with nothing queued.
            Assert.True(Engine.RunUntil(() => app.ui.level_bottom_buttons.gameObject.activeSelf, 2f));
            Assert.True(Engine.RunUntil(() => level.GetCurrentPlayer() == level.GetLocalPlayer() && level.queue.Count == 0, 10f));

            Program.Call("game_ui", "button_show_entites");
            Engine.RunFor(1f);
            var popup = app.ui.PopupMissionObjectives;
            // After a second the popup is fully shown (alpha 1).
            Assert.Equal(1f, popup.alpha);
            var rows = popup.GetComponentsInChildren<game_vals>();
            // The rows follow the rule order: KILL, PROTECT, TAKE.
            Assert.Equal(new[] { "KILL", "PROTECT", "TAKE" }, rows.Select(r => r.transform.Find("Text").GetComponent<Text>().text));
            // Every row's preview is a 256-pixel-wide thumbnail.
            Assert.All(rows, r => Assert.Equal(256, r.transform.Find("Preview").GetComponent<Image>().sprite.texture.width));

            // a row's button brings the view to its unit (and selects it: the tank at 5,0)
            var target = level.get_tile(5, 0).transform.position;
            // The distance before the click gives the later check a baseline.
            float before = Vector3.Distance(level.cam.getCenter(), target);
            app.ui.PopupMissionObjectivesRuleClicked(rows[0]);
            Engine.RunFor(1f);
            // Clicking a row also hides the popup.
            Assert.Equal(0f, popup.alpha);
            float after = Vector3.Distance(level.cam.getCenter(), target);
            // The view must move closer and end within 1.5 units of the tile; the message shows
            // both distances.
            Assert.True(after < before && after < 1.5f, before + " -> " + after);

            var forward = Flat(level.cam.CameraPlayer.transform.forward);
            Program.Call("game_ui", "button_camera_rotate");
            Engine.RunFor(1f);
            // After a rotate, the flat forward direction must equal the old one turned 90° about
            // y, within 0.05.
            Assert.True(Vector3.Distance(Quaternion.Euler(0, 90, 0) * forward, Flat(level.cam.CameraPlayer.transform.forward)) < 0.05f);

            // selected_entity is private, so it is read through reflection.
            var selected = typeof(game_level).GetField("selected_entity", BindingFlags.NonPublic | BindingFlags.Instance);
            var unit = selected.GetValue(level);
            Program.Call("game_ui", "button_next_entity");
            Engine.RunFor(0.5f);
            // Next entity must select a different unit that belongs to the local player.
            Assert.NotEqual(unit, selected.GetValue(level));
            Assert.Contains(selected.GetValue(level), level.GetLocalPlayer().entities);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void AThumbnailDressesTheUnitAndHasTheAskedSize()
    {
        var server = TestLevel.Start();
        try
        {
            // Arguments go as strings, as the host passes them; the call returns PNG bytes for a
            // 64-pixel image.
            var png = (byte[])Program.Call("game_screenshoot", "entity_hero", "Soldier_HeadUnequipped_black_BodyUnequipped_blue_none_Handgun", "64");
            var image = new Texture2D(2, 2);
            // LoadImage resizes the 2x2 texture to the PNG's own size, so the size check reads the
            // rendered image.
            Assert.True(image.LoadImage(png));
            Assert.Equal((64, 64), (image.width, image.height));
            var soldier = app.screenshot.entites.Single(e => e.name == "Soldier");
            // The first segment of the model string picks the Soldier entity; the remaining
            // segments become its props.
            Assert.Equal("HeadUnequipped_black_BodyUnequipped_blue_none_Handgun", soldier.custom.get_props_string());
            // The unit is hidden again after the picture is taken.
            Assert.False(soldier.gameObject.activeSelf);

            // A pickup texture comes back directly as a Texture2D of the requested size, 32.
            var tex = (Texture2D)Program.Call("game_screenshoot", "model_pickup_texture", "health", "32");
            Assert.Equal((32, 32), (tex.width, tex.height));
        }
        finally { server.Stop(); }
    }
}
