/*
 * Tests each small game_ui panel on its own, built by TestLevel.Panel on a bare object. xUnit
 * makes a new instance per test, so the constructor's Blank resets the engine and PlayerPrefs
 * before each test, and Dispose runs End after it. Timed behaviour is driven by RunFor.
 */
using System;
using UnityEngine;
using Xunit;

// The small panels of game_ui: miniloader nesting, minierror's close action, the matching screen's
// timers, and the friends popup handing a friend to the level dialog.
public class UiPanelTests : IDisposable
{
	public UiPanelTests() => TestLevel.Blank();

	public void Dispose() => TestLevel.End();

	[Fact]
	public void Miniloader_nests_shows_and_force_hide_closes_all()
	{
		var ml = TestLevel.Panel<game_ui_miniloader>("miniloader");
		// With no Show pending, Hide leaves the panel active, as Panel made it.
		ml.Hide(); // nothing shown: stays as it is
		Engine.RunFor(1);
		Assert.True(ml.gameObject.activeSelf);

		ml.Show("CONNECTING");
		ml.Show("LOADING");
		// Shows nest, so one Hide after two Shows keeps the panel up with the latest text.
		ml.Hide();
		Engine.RunFor(1);
		Assert.True(ml.gameObject.activeSelf);
		Assert.Equal("LOADING", ml.text.text);
		ml.Hide();
		Engine.RunFor(1);
		Assert.False(ml.gameObject.activeSelf);

		// A reply's Hide followed at once by the next Show keeps it up.
		ml.Show("CLAIM");
		// A Show in the same frame as a Hide keeps the panel fully opaque, with alpha still 1.
		ml.Hide();
		ml.Show("LIST");
		Engine.RunFor(1);
		Assert.True(ml.gameObject.activeSelf);
		Assert.Equal(1f, ml.rend.alpha);

		ml.Show("MORE");
		// ForceHide deactivates at once, with no frames, and clears the nesting; a single Show and
		// Hide then close it again.
		ml.ForceHide();
		Assert.False(ml.gameObject.activeSelf);
		ml.Show("AGAIN");
		ml.Hide();
		Engine.RunFor(1);
		Assert.False(ml.gameObject.activeSelf);
	}

	[Fact]
	public void Minierror_close_hides_then_runs_on_close_once()
	{
		var me = TestLevel.Panel<game_ui_minierror>("minierror");
		int closed = 0;
		// The callback checks that alpha is already 0, so button_close hides the panel before it
		// runs on_close.
		me.Show("CONNECTION ERROR", () => { closed++; Assert.Equal(0f, me.rend.alpha); });
		Assert.Equal("CONNECTION ERROR", me.text.text);
		Engine.RunFor(1);
		Assert.Equal(0, closed);
		me.button_close();
		Assert.Equal(1, closed);
		Engine.RunFor(1);
		Assert.False(me.gameObject.activeSelf);

		// This Show passes no action, so the first callback isn't run again.
		me.Show("ERROR");
		me.button_close();
		Assert.Equal(1, closed);
	}

	[Fact]
	public void Matching_counts_down_and_shows_the_other_button_later()
	{
		var m = TestLevel.Panel<game_ui_matching>("matching");
		m.Show();
		// The end time is absolute realtime; 65 s ahead shows as 1:05.
		m.set_waitting_time(Time.realtimeSinceStartup + 65);
		Assert.Equal("1:05", m.waitting_time.text);
		int clicked = 0;
		m.show_button_other(2, () => clicked++);
		m.show_text_another(4);
		Engine.RunFor(1);
		Assert.False(m.button_other.activeSelf);
		// After 2.5 s, 62.5 s remain, which shows as 1:03. The button due at 2 s is showing, while
		// the text due at 4 s is not yet.
		Engine.RunFor(1.5f);
		Assert.Equal("1:03", m.waitting_time.text);
		Assert.True(m.button_other.activeSelf);
		Assert.False(m.text_another.activeSelf);
		m.button_other_clicked();
		Assert.Equal(1, clicked);
		Assert.False(m.button_other.activeSelf);
		Engine.RunFor(2);
		Assert.True(m.text_another.activeSelf);
		// The countdown stops at 0:00 instead of going negative.
		Engine.RunFor(70);
		Assert.Equal("0:00", m.waitting_time.text);
	}

	[Fact]
	public void Friends_popup_selecting_a_friend_opens_the_private_match_dialog()
	{
		// The level dialog reads these app statics, so they are set before the popup opens it.
		var root = new GameObject("app");
		app.cache = root.AddComponent<game_cache>();
		app.facebook = root.AddComponent<game_facebook>();
		app.bundle = root.AddComponent<game_bundle>();
		string level = helper.packdata("{\"name\":\"Duel\"}");
		// Show("7") resolves to the bundle key "level-7", whose packed record gives the title
		// "Duel".
		app.bundle.LocalBundle = new TextAsset(helper.packdata("{\"level-7\":\"" + level + "\"}"));
		app.ui = TestLevel.Panel<game_ui>("ui");
		app.ui.loader = TestLevel.Panel<game_ui_loader>("loader");
		app.ui.minierror = TestLevel.Panel<game_ui_minierror>("minierror");
		app.ui.minierror.gameObject.SetActive(false);
		app.ui.level_dialog = TestLevel.Panel<game_level_dialog>("level_dialog");

		var go = new GameObject("friends");
		var popup = go.AddComponent<game_ui_friends_popup>();
		var template = new GameObject("item");
		template.AddComponent<game_ui_friends_item>();
		template.transform.SetParent(go.transform, false);
		popup.item_template = template;
		Engine.Fill(go);
		app.ui.friends = popup;
		// This is the only friend, so the popup lists one row built from item_template.
		vars.add_friend("Ann", "tok1", "ann.png");

		popup.Show("7");
		var rows = popup.items_container.GetComponentsInChildren<game_ui_friends_item>();
		Assert.Single(rows);
		Assert.Equal("Ann", rows[0].user_name.text);

		rows[0].button_clicked();
		Engine.RunFor(1);
		Assert.False(popup.gameObject.activeSelf);
		Assert.True(app.ui.level_dialog.gameObject.activeSelf);
		Assert.Equal("Duel", app.ui.level_dialog.level_title.text);
		Assert.True(app.ui.level_dialog.btn_play.activeSelf);
		// The minierror panel stays hidden, so opening the dialog took no error path.
		Assert.False(app.ui.minierror.gameObject.activeSelf);
	}
}
