/*
 * Drives the game's main UI canvas by switching between lobby, in-level and cleared layouts, and
 * by filling the profile, currency, booster and entity-profile displays from vars and app. SetUI
 * is the hub: it first hides every window and popup and resets texts and boosters, then turns
 * containers on or off for the requested mode. SetLevel picks that mode from whether a level is
 * present and hands the level to each booster, and the button handlers only act while a level is
 * set. Popups fade by dropping their alpha at once and deactivating half a second later, and
 * coroutine handles stop overlapping hide and animation runs from undoing a newer call.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public class game_ui : MonoBehaviour {
	public List<game_booster> boosters = new List<game_booster>();

	public GameObject GameCanvas;

	public GameObject LobbyContainer;
	public GameObject LobbyPanel;

	game_level level;

	public game_store store;
	public game_ui_miniloader miniloader;
	public game_ui_minierror minierror;
	public game_ui_mainmenu mainmenu;
	public game_ui_login login;
	public game_ui_loader loader;
	public game_ui_friends_popup friends;
	public game_ui_chat chat;
	public game_ui_matching matching;
	public game_product_window product_window;
	public game_product_banner product_banners;
	public game_level_banner level_banners;
	public game_daily_bouns daily_bouns;
	public game_spin_the_wheel spin_the_wheel;
	public game_level_manager level_manager;
	public game_level_dialog level_dialog;
	public game_message message;
	public CanvasGroup bottomButtonsNextEntity;
	public CanvasGroup bottomButtonsShowEntites;
	public CanvasGroup bottomButtonsHero;
	public Transform GameLight;
	public GameObject level_skip_story;
	public CanvasGroup ui_canvas_group;
	/// <summary>
	/// Flips ui_show and sets the whole canvas group to full alpha when shown or zero when hidden.
	/// </summary>
	public void ui_toggle() {
        ui_show = !ui_show;
        ui_canvas_group.alpha = ui_show?1:0;
    }
    bool ui_show = true;

	public CanvasGroup PopupHowToPlay;
	public CanvasGroup PopupMissionObjectives;
	public CanvasGroup PopupEntityProfile;

	public Text TurnDescription;
	public Text TurnLeftText;

	public GameObject ui_turns_count_down;
	public GameObject ui_turns_count_up;
	public GameObject RoundsContainer;
	public Text RoundsText;
	public CanvasGroup TurnSecondsContainer;
	public Text TurnSecondsText;
	public CanvasGroup RoundSecondsContainer;
	public Text RoundSecondsText;
	public CanvasGroup LevelSecondsContainer;
	public Text LevelSecondsText;

	public game_ui_counter counter_cash;
	public game_ui_counter counter_gold;
	public game_ui_counter counter_stars;

	public Texture2D blank_image;

	public CanvasGroup level_bottom_buttons;

	public RawImage profile_player_image;
	public Text profile_player_username;
	
	public RawImage profile_enemy_image;
	public Text profile_enemy_username;

	public Image[] ui_grayscale_image;
	public Text[] ui_grayscale_text;

	void Start() {
	}

	/// <summary>
	/// Stays -1 until ready() is called, and counters treat a negative delay as "jump at once", so
	/// values set during loading appear without animation. After ready(), the 0 delay makes each
	/// change count up or down over 0.5 s.
	/// </summary>
	float basedelay = -1;

	public void ready() {
		basedelay = 0;
	}

	/// <summary>
	/// Refreshes every profile, currency, booster and hero display from vars, writing progress
	/// steps to the loader trace so a stalled step can be spotted.
	/// </summary>
	public void update_all() {
		update_username();
        app.ui.loader.trace("update_username");
		update_userimage();
        app.ui.loader.trace("update_userimage");
		update_campaign_level();
		update_battle_wins();
		update_battle_loses();
		update_days();
		update_spins();
		update_cash();
		update_gold();
		update_stars();
        app.ui.loader.trace("update_stars");
		update_boosters();
        app.ui.loader.trace("update_boosters");
		update_hero();
        app.ui.loader.trace("update_hero");
	}

	public void update_campaign_level() {
	}

	public void update_battle_wins() {
	}

	public void update_battle_loses() {
	}

	public void update_days() {
	}

	public void update_spins() {
		spin_the_wheel.spins_amount.text = vars.spins(-1).ToString();
	}

	public void update_cash() {
		counter_cash.set(vars.cash(-1), basedelay);
	}

	public void update_gold() {
		counter_gold.set(vars.gold(-1), basedelay);
	}

	public void update_stars() {
		counter_stars.set(vars.stars(-1), basedelay);
	}

	/// <summary>
	/// Each booster refreshes its own counter.
	/// </summary>
	public void update_boosters() {
		foreach(var b in boosters)
			b.update_counter();
	}

	public void update_hero() {
		app.hero.update_model();
	}

	public void update_username() {
		set_left_user_name(vars.username());
	}

	public void update_userimage() {
		set_left_user_image(vars.userimage());
	}

	public void set_left_user_name(string str) {
		profile_player_username.text = str;
	}

	/// <summary>
	/// An empty url keeps the current picture. Otherwise the image loads asynchronously, and a
	/// failed load also keeps the old texture.
	/// </summary>
	public void set_left_user_image(string url) {
		if (String.IsNullOrEmpty(url)) return;
		app.load(url, set_left_user_image_done);
	}

	public void set_left_user_image_done(game_cache_file file) {
		if (file.error()) return;
		profile_player_image.texture = file.texture();
	}

	/// <summary>
	/// An empty name hides the whole enemy profile block instead of showing a blank name.
	/// </summary>
	public void set_right_user_name(string str) {
		if (String.IsNullOrEmpty(str)) {
			profile_enemy.SetActive(false);
			return;
		}
		profile_enemy.SetActive(true);
		profile_enemy_username.text = str;
	}

	public void set_right_user_image(string url) {
		if (String.IsNullOrEmpty(url)) return;
		app.load(url, set_right_user_image_done);
	}

	/// <summary>
	/// Showing an enemy image also reactivates the enemy block, even if the name call had hidden
	/// it.
	/// </summary>
	public void set_right_user_image_done(game_cache_file file) {
		if (file.error()) return;
		profile_enemy.SetActive(true);
		profile_enemy_image.texture = file.texture();
	}

	public void set_right_user_image(Texture tex) {
		profile_enemy.SetActive(true);
		profile_enemy_image.texture = tex;
	}

	public GameObject profile_enemy;

	public void button_player_profile() {
		vars.ping();
	}

	/// <summary>
	/// Turns off both the game canvas and the lobby, leaving the sub-windows in whatever state they
	/// were.
	/// </summary>
	public void HideAll() {
		GameCanvas.SetActive(false);
		LobbyContainer.SetActive(false);
	}

	/// <summary>
	/// Any mode string other than "main", "level" or "clear" still gets the full reset below, but
	/// leaves every container at its previous visibility.
	/// </summary>
	public void SetUI(string ui_mode) {
		GameCanvas.SetActive(true);
		app.ui.loader.trace("SetUI 1.0 - " + ui_mode);

		mainmenu.Hide();
		daily_bouns.Hide();
		spin_the_wheel.Hide();
		product_window.Hide();
		profile_enemy.SetActive(false);
		
		store.Hide();
		login.Hide();
		friends.Hide();
		chat.Hide();
		matching.Hide();
        message.Hide();
        level_dialog.Hide();
        
        PopupHowToPlayHide();
        PopupMissionObjectivesHide();
        PopupEntityProfileHide();
        
        // Starts the grayscale effect moving from 0 to 1. In "main" mode the later call with true
        // stops this run and animates 1 to 0 instead.
        update_level_buttons(false);

		// Boosters lose any selection from the previous screen.
		foreach (var b in boosters)
			b.reset_booster();

        app.ui.loader.trace("SetUI 2.0");
		TurnDescription.text = "";
		TurnLeftText.text = "";
		RoundsText.text = "";
		TurnSecondsText.text = "";
		RoundSecondsText.text = "";
		LevelSecondsText.text = "";
		level_skip_story.SetActive(false);
		// Re-enables the bottom buttons in case a level had locked them.
		level_bottom_buttons.interactable = true;
		level_bottom_buttons.blocksRaycasts = true;
		
        app.ui.loader.trace("SetUI 3.0");
		// "main" hides all level timers and buttons, opens the lobby, rebuilds the hero model and
		// starts every banner and the level list.
		if (ui_mode == "main") {
			ui_turns_count_down.SetActive(false);
			ui_turns_count_up.SetActive(false);
			RoundsContainer.gameObject.SetActive(false);
			TurnSecondsContainer.gameObject.SetActive(false);
			RoundSecondsContainer.gameObject.SetActive(false);
			LevelSecondsContainer.gameObject.SetActive(false);

app.ui.loader.trace("SetUI 3.1");
			bottomButtonsHero.gameObject.SetActive(false);
			bottomButtonsNextEntity.gameObject.SetActive(false);
			bottomButtonsShowEntites.gameObject.SetActive(false);
            
update_level_buttons(true);
app.ui.loader.trace("SetUI 3.2");

			LobbyContainer.SetActive(true);
			LobbyPanel.SetActive(true);
			
            app.hero.update_model();
app.ui.loader.trace("SetUI 3.3");
			
			product_banners.StartBanners();
            app.ui.loader.trace("SetUI 3.5");
			level_banners.StartBanners();
            app.ui.loader.trace("SetUI 3.6");
			daily_bouns.StartBanners();
            app.ui.loader.trace("SetUI 3.7");
			spin_the_wheel.StartBanners();
            app.ui.loader.trace("SetUI 3.8");
			level_manager.StartCategoriesAndItems();
            app.ui.loader.trace("SetUI 3.9");
            
		}
		else if (ui_mode == "level") {
			ui_turns_count_down.SetActive(false);
			ui_turns_count_up.SetActive(true);
			RoundsContainer.gameObject.SetActive(true);
			TurnSecondsContainer.gameObject.SetActive(true);
			RoundSecondsContainer.gameObject.SetActive(true);
			LevelSecondsContainer.gameObject.SetActive(true);
			level_bottom_buttons.gameObject.SetActive(true);
			bottomButtonsHero.gameObject.SetActive(true);
			bottomButtonsNextEntity.gameObject.SetActive(true);
			bottomButtonsShowEntites.gameObject.SetActive(true);
			LobbyContainer.SetActive(false);
			LobbyPanel.SetActive(false);
		}
		else if (ui_mode == "clear") {
			ui_turns_count_down.SetActive(false);
			ui_turns_count_up.SetActive(false);
			RoundsContainer.gameObject.SetActive(false);
			TurnSecondsContainer.gameObject.SetActive(false);
			RoundSecondsContainer.gameObject.SetActive(false);
			LevelSecondsContainer.gameObject.SetActive(false);
			level_bottom_buttons.gameObject.SetActive(false);
			bottomButtonsHero.gameObject.SetActive(false);
			bottomButtonsNextEntity.gameObject.SetActive(false);
			bottomButtonsShowEntites.gameObject.SetActive(false);
			LobbyContainer.SetActive(false);
			LobbyPanel.SetActive(false);
		}

		app.ui.loader.trace("SetUI 4.0 - " + ui_mode);
	}

	/// <summary>
	/// The skip button is hidden even when no level is set.
	/// </summary>
	public void button_skip_story_click() {
		level_skip_story.SetActive(false);
		if (level) level.SkipStory();
	}

	/// <summary>
	/// A null level switches to the lobby layout, and every booster is given the same reference,
	/// null included, so none keeps a stale level.
	/// </summary>
	public void SetLevel(game_level _level) {
		level = _level;
		SetUI(level==null?"main":"level");

		foreach (game_booster b in boosters)
			b.level = level;
	}

	/// <summary>
	/// Closes and unselects every booster in turn.
	/// </summary>
	public void booster_unselect(bool cancel=true) {
		foreach(var b in boosters) {
			b.button_close();
			b.unselect();
		}
	}
	
	public void button_camera_rotate() {
		if (!level) return;
		level.cam.Rotate(90);
	}
	
	public void button_next_entity() {
		if (!level) return;
		level.button_next_entity();
	}

	public void PopupHowToPlayHide() {
		StartCoroutine(PopupHowToPlayHideDelay());
	}

	/// <summary>
	/// The popup turns invisible at once but stays active for 0.5 s before being deactivated.
	/// </summary>
	IEnumerator PopupHowToPlayHideDelay() {
		PopupHowToPlay.alpha = 0;
		yield return new WaitForSeconds(0.5f);
		PopupHowToPlay.gameObject.SetActive(false);
	}

	public void PopupHowToPlayShow() {
        PopupHowToPlay.alpha = 1;
        PopupHowToPlay.gameObject.SetActive(true);
	}

	public void button_show_entites() {
		if (!level) return;
		level.MissionObjectives(PopupMissionObjectives);
	}

	public void PopupMissionObjectivesHide() {
		StartCoroutine(PopupMissionObjectivesHideDelay());
	}

	IEnumerator PopupMissionObjectivesHideDelay() {
		PopupMissionObjectives.alpha = 0;
		yield return new WaitForSeconds(0.5f);
		PopupMissionObjectives.gameObject.SetActive(false);
	}

	/// <summary>
	/// The popup is closed before the level check, so it closes even when no level is set.
	/// </summary>
	public void PopupMissionObjectivesRuleClicked(game_vals vals) {
		PopupMissionObjectivesHide();
		if (!level) return;
		level.MissionObjectivesRuleClicked(vals);
	}

	public void PopupEntityProfileShow(game_entity entity) {
		// A hide still pending would close the popup shown now.
		if (profile_hide != null) StopCoroutine(profile_hide);
		StartCoroutine(PopupEntityProfileShowCoroutine(entity));
	}

	Sprite profile_sprite;
	Coroutine profile_hide;
	

	/// <summary>
	/// A null entity ends the coroutine before the popup is touched.
	/// </summary>
	IEnumerator PopupEntityProfileShowCoroutine(game_entity entity) {
        if (!entity) yield break;

        // The popup is activated but kept transparent while its contents are built, and the mini
        // loader is shown meanwhile.
        PopupEntityProfile.alpha = 0;
		PopupEntityProfile.gameObject.SetActive(true);

        app.ui.miniloader.Show("LOADING PROFILE...");
		// Waits one frame so the loader can appear before the entity texture is rendered.
		yield return 0;

		// A new 512 px texture and a centred sprite are made on every show; the last show's go.
		Texture2D tex = app.screenshot.entity_editor_texture(entity, 512);
		Sprite sprite = Sprite.Create(tex, new Rect(0,0,tex.width,tex.height), new Vector2(0.5f, 0.5f));
		// The previous sprite and its texture are destroyed only after the new one exists, so the
		// image never points at a destroyed sprite.
		if (profile_sprite) { Destroy(profile_sprite.texture); Destroy(profile_sprite); }
		profile_sprite = sprite;

		// These Find paths must match the popup's hierarchy. A missing child makes Find return
		// null, and GetComponent on it then throws.
		PopupEntityProfile.transform.Find("container/Content/Character Preview/image_entity").GetComponent<Image>().sprite = sprite;
        PopupEntityProfile.transform.Find("container/Content/Character Preview/image_outline").GetComponent<Image>().sprite = sprite;

		string value = "";

		// Player Name
		value = entity.player != null ? entity.player.title : "";
        PopupEntityProfile.transform.Find("container/Content/text_player_name").GetComponent<Text>().text = value;

		// Entiy Name
		value = entity.title;
        PopupEntityProfile.transform.Find("container/Content/text_entity_name").GetComponent<Text>().text = value;

		// Weapon Name
		value = entity.custom.weapon ? entity.custom.weapon.title : "No Weapon";
        PopupEntityProfile.transform.Find("container/Content/text_weapon_name").GetComponent<Text>().text = value;

		// Entity Health
		value = entity.entity_health > 0 ? entity.entity_health.ToString() : "-";
        PopupEntityProfile.transform.Find("container/Content/Stats Entity/Stat Grid/Stat 1/text_health").GetComponent<Text>().text = value;

		// Entity Movement Speed
		value = entity.entity_move_range > 0 ? entity.entity_move_range.ToString() : "0";
        PopupEntityProfile.transform.Find("container/Content/Stats Entity/Stat Grid/Stat 3/text_speed").GetComponent<Text>().text = value;

		// Entity Attack Speed
		value = entity.entity_move_range_with_weapon > 0 ? entity.entity_move_range_with_weapon.ToString() : "0";
        PopupEntityProfile.transform.Find("container/Content/Stats Entity/Stat Grid/Stat 4/text_attck_speed").GetComponent<Text>().text = value;

		// Weapon Range
		if (entity.entity_weapon_range_max > 0 && entity.entity_weapon_range_min == entity.entity_weapon_range_max) {
			value = entity.entity_weapon_range_min.ToString();
		} else if (entity.entity_weapon_range_max > 0) {
			value = entity.entity_weapon_range_min.ToString() + " - " + entity.entity_weapon_range_max.ToString();
		} else {
			value = "0";
		}
        PopupEntityProfile.transform.Find("container/Content/Stats Weapon/Stat Grid/Stat 1/text_weapon_range").GetComponent<Text>().text = value;

		// Weapon Force
		if (entity.entity_weapon_force_max > 0 && entity.entity_weapon_force_min == entity.entity_weapon_force_max) {
			value = entity.entity_weapon_force_min.ToString();
		} else if (entity.entity_weapon_force_max > 0) {
			value = entity.entity_weapon_force_min.ToString() + " - " + entity.entity_weapon_force_max.ToString();
		} else {
			value = "0";
		}
        PopupEntityProfile.transform.Find("container/Content/Stats Weapon/Stat Grid/Stat 2/text_weapon_force").GetComponent<Text>().text = value;

		// Weapon Radius
		value = entity.entity_weapon_explode_radius > 0 ? entity.entity_weapon_explode_radius.ToString() : "0";
        PopupEntityProfile.transform.Find("container/Content/Stats Weapon/Stat Grid/Stat 3/text_weapon_radius").GetComponent<Text>().text = value;
        
        // The popup becomes visible only after every field is filled.
        app.ui.miniloader.HideFast();
        PopupEntityProfile.alpha = 1;
	}

	public void PopupEntityProfileHide() {
		// The handle is kept so a show started within the 0.5 s fade can stop this deactivation.
		profile_hide = StartCoroutine(PopupEntityProfileHideDelay());
	}

	IEnumerator PopupEntityProfileHideDelay() {
		PopupEntityProfile.alpha = 0;
		yield return new WaitForSeconds(0.5f);
		PopupEntityProfile.gameObject.SetActive(false);
	}

	Coroutine update_level_buttons_coroutine;

	/// <summary>
	/// Stops any running fade first so two animations do not write to the same materials. A show of
	/// true animates from 1 to 0, and false animates from 0 to 1.
	/// </summary>
	public void update_level_buttons(bool show) {
	    if (update_level_buttons_coroutine != null)
			StopCoroutine(update_level_buttons_coroutine);
        update_level_buttons_coroutine = StartCoroutine(update_level_buttons_animate(show?1:0, show?0:1));
	}
	
	/// <summary>
	/// Interpolates the shader's "_EffectAmount" on every grayscale image once per frame. With the
	/// 0.4 s default, a run from 1 to 0 gives 0.5 at 0.2 s in. The loop can end before alpha
	/// reaches 1, so the final pass writes the exact target.
	/// </summary>
	IEnumerator update_level_buttons_animate(float from, float to, float duration=0.4f) {
	    float start = Time.timeSinceLevelLoad;
	    float end = start + duration;
	    var imgs = app.ui.ui_grayscale_image;
        
        while (end > Time.timeSinceLevelLoad) {
			float alpha = Mathf.Clamp((Time.timeSinceLevelLoad-start)/(end-start), 0, 1);
			foreach (var img in imgs) {
	            img.material.SetFloat("_EffectAmount", Mathf.Lerp(from, to, alpha));
            }
			yield return 0;
		}
        foreach (var img in imgs) {
            img.material.SetFloat("_EffectAmount", to);
        }
	}
}
