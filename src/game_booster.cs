using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// One booster button of game_ui. The player selects it and taps a target tile; the use is logged
/// as "booster" so every side of a battle replays it through play_log. The computer uses it
/// through ai_use.
/// </summary>
public class game_booster : MonoBehaviour {
	public enum select_type { all_grids, only_with_entity, only_without_entity, only_closest_to_enemy }

	public string booster_name = "";
	public int tile_select = (int) select_type.all_grids;
	[HideInInspector] public int booster_use_limit = 0;
	[HideInInspector] public game_level level;

	// effect values, set per booster
	public int booster_force_min = 0;
	public int booster_force_max = 0;
	public int booster_explode_radius = 0;
	public string booster_entity_model = ""; // groundster's unit, as a level tile's "model"
	public GameObject booster_effect; // shown on the target tile

	// look
	public CanvasGroup rend;
	public Text text_counter;
	public GameObject object_selected;
	public GameObject object_open;

	bool selected;

	/// <summary>
	/// The scene's button. A second click on a selected booster closes it.
	/// </summary>
	public void button_clicked() {
		if (!level) return;
		if (selected) {
			level.booster_unselect();
			return;
		}
		if (count() < 1) return;
		level.booster_select(this);
	}

	public void select() {
		selected = true;
		object_selected.SetActive(true);
		object_open.SetActive(true);
	}

	public void unselect() {
		selected = false;
		object_selected.SetActive(false);
	}

	public void button_close() {
		object_open.SetActive(false);
	}

	public void cancel() {
		unselect();
		button_close();
	}

	/// <summary>
	/// Shown again with the stock count; the level then hides the ones it does not offer.
	/// </summary>
	public void reset_booster() {
		gameObject.SetActive(true);
		cancel();
		update_counter();
	}

	/// <summary>
	/// The player's stock, and in a level no more than the level still allows.
	/// </summary>
	int count() {
		int n = vars.booster(booster_name);
		if (level && booster_use_limit < n) n = booster_use_limit;
		return n < 0 ? 0 : n;
	}

	public void update_counter() {
		int n = count();
		text_counter.text = n.ToString();
		rend.alpha = n > 0 ? 1f : 0.5f;
		rend.interactable = n > 0;
	}

	/// <summary>
	/// The player chose a target tile: one is taken from the stock and the level limit, the server
	/// is told through the event queue, and the use is logged.
	/// </summary>
	public void button_use_click(int tile_x, int tile_y) {
		if (!level) return;
		var player = level.GetLocalPlayer();
		if (player == null || count() < 1) return;
		booster_use_limit--;
		vars.booster(booster_name, vars.booster(booster_name) - 1);
		update_counter();
		vars.queue_push("booster.use", booster_name, null, null, level.meta_level_id);
		level.log.add(player, "booster", 0, level.get_idx(tile_x, tile_y), booster_name);
	}

	/// <summary>
	/// The computer's use (its stock was taken by use_booster): a random tile of this booster's
	/// select type where the effect helps it. With none, a short delay keeps its turn going.
	/// </summary>
	public void ai_use(game_player p) {
		List<int> tiles = new List<int>();
		foreach (var kv in level.get_booster_idx(tile_select, p.team)) {
			if (ai_target(p, level.get_tile(kv.Key))) tiles.Add(kv.Key);
		}
		if (tiles.Count < 1) {
			game_cmd cmd = new game_cmd();
			cmd.cmd = game_cmd.cmd_type.delay;
			cmd.start = Time.timeSinceLevelLoad;
			cmd.duration = 0.1f;
			level.queue.Add(cmd);
			return;
		}
		level.log.add(p, "booster", 0, tiles[Random.Range(0, tiles.Count)], booster_name);
	}

	bool ai_target(game_player p, game_tile tile) {
		var entity = tile.tile_entity;
		if (booster_name == "groundster") return tile_free(tile);
		if (!entity || !entity.alive) return false;
		if (booster_name == "medibomber" || booster_name == "duplicator") return p.friends.Contains(entity.player);
		return p.enemies.Contains(entity.player);
	}

	bool tile_free(game_tile tile) {
		if (tile.tile_entity && tile.tile_entity.alive) return false;
		if (tile.tile_pickup && tile.tile_pickup.alive) return false;
		if (tile.tile_unit && tile.tile_unit.block_move) return false;
		return true;
	}

	/// <summary>
	/// Plays the logged use with its force roll by queueing game_cmd's. False when the booster had
	/// nothing to act on, and then nothing is queued.
	/// </summary>
	public bool play_log(game_player p, int tile_x, int tile_y, decimal force) {
		var tile = level.get_tile(tile_x, tile_y);
		if (!tile) return false;
		var entity = tile.tile_entity;
		if (entity && !entity.alive) entity = null;
		int idx = level.get_idx(tile);
		int queued = level.queue.Count;
		float start = Time.timeSinceLevelLoad;
		float effect_start = start + 0.5f;

		switch (booster_name) {
			case "medibomber":
				level.play_weapon(idx, force, tile_x, tile_y, "heal", booster_explode_radius, booster_force_min, booster_force_max, null, p, effect_start);
				break;
			case "exterminator":
				level.play_weapon(idx, force, tile_x, tile_y, "damage", booster_explode_radius, booster_force_min, booster_force_max, null, p, effect_start);
				break;
			case "terminator":
				if (entity) level.play_weapon(idx, force, tile_x, tile_y, "damage", 0, booster_force_min, booster_force_max, null, p, effect_start);
				break;
			case "duplicator":
				if (entity) duplicate(entity, effect_start);
				break;
			case "snatcher":
				if (entity && entity.player != p) snatch(entity, p, effect_start);
				break;
			case "groundster":
				if (tile_free(tile)) ground(p, tile, effect_start);
				break;
		}
		if (level.queue.Count == queued) return false;

		add_cmd(game_cmd.cmd_type.focus, null, tile, start, 0.5f);
		if (booster_effect) {
			var cmd = new game_cmd();
			cmd.effect_object = Instantiate(booster_effect, level.tile_to_world(tile), Quaternion.identity, level.container_effects);
			cmd.effect_object.SetActive(false);
			cmd.to_tile = tile;
			cmd.cmd = game_cmd.cmd_type.effect;
			cmd.start = start;
			cmd.duration = 0.5f;
			level.queue.Add(cmd);
		}
		return true;
	}

	/// <summary>
	/// A copy of the unit, on its side, on the free tile closest to it.
	/// </summary>
	void duplicate(game_entity source, float start) {
		var to = level.get_closest_free_tile(source.tile.tile_x, source.tile.tile_y);
		if (!to) return;
		var entity = new_entity(source.prefab_name + "_" + source.custom.get_props_string(), to, source.player);
		if (!entity) return;
		entity.transform.rotation = source.transform.rotation;
		entity.entity_health = source.entity_health;
		entity.entity_health_full = source.entity_health_full;
		entity.entity_move_range = source.entity_move_range;
		entity.entity_move_range_with_weapon = source.entity_move_range_with_weapon;
		entity.entity_weapon_type = source.entity_weapon_type;
		entity.entity_weapon_mode = source.entity_weapon_mode;
		entity.entity_weapon_range_min = source.entity_weapon_range_min;
		entity.entity_weapon_range_max = source.entity_weapon_range_max;
		entity.entity_weapon_force_min = source.entity_weapon_force_min;
		entity.entity_weapon_force_max = source.entity_weapon_force_max;
		entity.entity_weapon_explode_radius = source.entity_weapon_explode_radius;
		entity.entity_behavior_type = source.entity_behavior_type;
		entity.entity_behavior_x = source.entity_behavior_x;
		entity.entity_behavior_y = source.entity_behavior_y;
		entity.entity_behavior_radius = source.entity_behavior_radius;
		show_entity(entity, start);
	}

	/// <summary>
	/// A new unit of the user's, from booster_entity_model, on the chosen tile.
	/// </summary>
	void ground(game_player p, game_tile tile, float start) {
		var entity = new_entity(booster_entity_model, tile, p);
		if (entity) show_entity(entity, start);
	}

	/// <summary>
	/// The unit changes sides, and may act for its new side as a round start allows.
	/// </summary>
	void snatch(game_entity entity, game_player p, float start) {
		if (entity.player != null) entity.player.entities.Remove(entity);
		p.entities.Add(entity);
		entity.player = p;
		entity.team = p.team;
		entity.turn_used_this_round = !entity.can_move && !entity.has_weapon;
		start = add_cmd(game_cmd.cmd_type.heal, entity, entity.tile, start, entity.custom.get_scconds_of_heal());
		add_cmd(game_cmd.cmd_type.hud, entity, entity.tile, start, 0f);
	}

	/// <summary>
	/// Builds a unit as load_entity does: "Prefab_props" model, its own map_id, on the tile and in
	/// the owner's and the level's lists.
	/// </summary>
	game_entity new_entity(string model, game_tile to, game_player owner) {
		string[] parts = model.Split('_');
		var prefab = level.get_prefab_by_name(parts[0], level.prefab_entities);
		if (prefab == null) return null;
		var go = Instantiate(prefab, level.tile_to_world(to), Quaternion.identity, level.container_entities);
		var entity = go.GetComponent<game_entity>();
		entity.SetProps(string.Join("_", parts, 1, parts.Length - 1));
		entity.tile = entity.prev_tile = to;
		entity.map_id = level.generate_new_map_id();
		entity.team = owner.team;
		entity.player = owner;
		owner.entities.Add(entity);
		level.level_entities.Add(entity);
		to.tile_entity = entity;
		return entity;
	}

	/// <summary>
	/// Sets what load_entity derives from the stats, then fades the unit in.
	/// </summary>
	void show_entity(game_entity entity, float start) {
		entity.can_move = entity.entity_move_range > 0;
		entity.has_weapon = entity.entity_weapon_type == "none" ? false : true;
		entity.can_damage = entity.has_weapon && entity.entity_weapon_mode == "damage" && entity.entity_weapon_force_max > 0;
		entity.can_heal = entity.has_weapon && entity.entity_weapon_mode == "heal" && entity.entity_weapon_force_max > 0;
		entity.turn_used_this_round = !entity.can_move && !entity.has_weapon;
		entity.gameObject.SetActive(true);
		entity.update_hud_health();
		level.load_entity_behavior(entity);
		entity.action_hide();
		var cmd = new game_cmd();
		cmd.fadeInDuration = entity.custom.get_scconds_of_fade();
		cmd.entity = entity;
		cmd.to_tile = entity.tile;
		cmd.cmd = game_cmd.cmd_type.fadeIn;
		cmd.start = start;
		cmd.duration = cmd.fadeInDuration;
		level.queue.Add(cmd);
	}

	float add_cmd(game_cmd.cmd_type type, game_entity entity, game_tile tile, float start, float duration) {
		var cmd = new game_cmd();
		cmd.cam = level.cam;
		cmd.entity = entity;
		cmd.to_tile = tile;
		cmd.cmd = type;
		cmd.start = start;
		cmd.duration = duration;
		level.queue.Add(cmd);
		return start + duration;
	}
}
