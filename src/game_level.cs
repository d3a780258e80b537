/*
 * Builds a grid battle level from JSON, runs its rounds and turns, and animates everything that
 * happens on it. Loading comes first: load_level_from_json creates tiles, stitches their ground
 * textures and places pickups, units, props, the story, the rules and the behaviours. LevelReady
 * then creates one player per team, links friends and enemies, and starts the game. Unit actions
 * are not applied directly: clicks, AI choices and chat are recorded with log.add, and the public
 * log_* methods, which take game_log records, update state and queue timed game_cmd animations.
 * Update drains that queue, and each time it empties DetectGameEnd plays the next story step or
 * checks the rules and hands out the next turn or round. Local CPU turns score candidate plays
 * with the ai_points weights on a background thread, using path and range results memoized in
 * cache_calls between round and turn starts.
 */
using System.Collections;
using System.Collections.Generic;
using Boomlagoon.JSON;
using DigitalRuby.Threading;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// Teams are integers throughout: 1 for units placed as Player, -1 for Enemy and 0 for Civilian
/// (see load_entity), and players, rules and the round order all refer to these values. Tile
/// indexes are row-major, y * level_width + x, and a tile (x, y) sits at local (x, 0, -y) before
/// the whole level is shifted to centre it.
/// </summary>
public class game_level : MonoBehaviour {
    public game_camera cam;
    public Canvas level_canvas;

    /// <summary>
    /// Gate for every click handler. Only set_interactive writes it, and camera dragging is
    /// switched on or off with it.
    /// </summary>
    bool interactive = false;
    public game_log_manager log;
    public game_battle battle;

    public Transform container_effects;
    public Transform container_frame;
    public Transform container_entities;
    public Transform container_props;
    public Transform container_ground;
    public Transform container_pickup;

    public GameObject prefab_tile;
    public GameObject prefab_tile_frame;
    public GameObject[] prefab_entities;
    public GameObject[] prefab_props;
    public GameObject[] prefab_ground;
    public GameObject[] prefab_pickups;

    public Transform level_collider;

    public GameObject product_value_prefab;

    public string level_code = "";

    /// <summary>
    /// The unit whose action tiles are marked. It is cleared whenever a booster is chosen, a turn
    /// is played, or a logged action is applied (log_start).
    /// </summary>
    game_entity selected_entity;

    public int level_id = 0;
    public int level_width = 0;
    public int level_height = 0;

    /// <summary>
    /// Replaced by app.ui.boosters in load_boosters, so these are the UI's own booster objects;
    /// logged and AI booster uses find them by booster_name.
    /// </summary>
    [HideInInspector] public List<game_booster> boosters = new List<game_booster>();

    /// <summary>
    /// Flat grid of width * height slots addressed by get_idx. load_level_from_json fills a slot
    /// only from the first JSON tile with in-range coordinates for it.
    /// </summary>
    public game_tile[] level_tiles = new game_tile[0];

    /// <summary>
    /// Every placed unit, dead ones included, since kills only flip alive and clear tiles.
    /// log_level_hero swaps hero instances in place, so positions in this list stay stable.
    /// </summary>
    public List<game_entity> level_entities = new List<game_entity>();

    /// <summary>
    /// Pickups created by load_pickup. Tiles also reach them through tile_pickup, which
    /// log_entity_move nulls when one is collected.
    /// </summary>
    List<game_pickup> level_pickups = new List<game_pickup>();

    /// <summary>
    /// Level limits read from JSON. For the rounds limit, the turns per round and the three timers,
    /// 0 means none: StartPlayer copies only positive timers and turns per round fall back to 9999.
    /// </summary>
    safe_int level_rounds_limit = 0;
    safe_int level_turns_per_round = 0;
    safe_int level_civilian_safe_rounds = 0;
    /// <summary>
    /// Comma-separated team numbers. A team's position in this list becomes its player's
    /// round_order, so the default lets team 1 move first, then -1, then 0.
    /// </summary>
    safe_string level_rounds_order = "1,-1,0";
    /// <summary>
    /// The team that counts civilians (team 0) as friends in LevelReady. With 1 the civilians side
    /// with team 1 and are left out of difficulty scaling in load_entity.
    /// </summary>
    safe_int level_civilians_side = 1;
    safe_int level_seconds_per_level = 0;
    safe_int level_seconds_per_round = 0;
    safe_int level_seconds_per_turn = 0;
    /// <summary>
    /// Non-zero suppresses all loot: pickup rewards, kill rewards and the level win product.
    /// LevelReady sets it when a story level below the current campaign level is replayed.
    /// </summary>
    safe_int level_strip_loot = 0;

    /// <summary>
    /// JSON percentage divided by 100 and handed to each player as ai_boosters_pre in LevelReady.
    /// </summary>
    float level_ai_boosters_pre = 0f;

    public CanvasGroup unit_buttons;
    public CanvasGroup unit_button_skip;
    public CanvasGroup unit_button_chat;
    public CanvasGroup unit_button_info;
    public CanvasGroup unit_button_move;
    public CanvasGroup unit_button_melee;
    public CanvasGroup unit_button_bullet;
    public CanvasGroup unit_button_missile;
    public CanvasGroup unit_button_heal;

    /// <summary>
    /// Timed game_cmd animations. UpdateQueue advances all of them every frame and drops each one
    /// whose update reports it has finished.
    /// </summary>
    public List<game_cmd> queue = new List<game_cmd>();

    JSONObject level_win_product = null;
    bool level_enable_chat;

    /// <summary>
    /// Once SkipStory sets this, every story command built afterwards is created already skipping.
    /// </summary>
    bool skip_story = false;
    bool game_ended = false;
    public bool game_started = false;

    public int meta_level_number = 0;

    /// <summary>
    /// Index into players, or -1 before the first NextRound, which advances it cyclically.
    /// </summary>
    int current_player = -1;
    public List<game_player> players = new List<game_player>();

    /// <summary>
    /// Story steps resolved at load time, with units as map ids (-1 when no unit stood on the tile)
    /// and tiles as objects. story_index walks them, one step per NextStoryAction call.
    /// </summary>
    List<System.Collections.Hashtable> story_actions = new List<System.Collections.Hashtable>();
    int story_index = -1;
    /// <summary>
    /// True until NextStoryAction runs out. While set, timers are hidden and the log is played in
    /// story mode.
    /// </summary>
    bool in_story = true;

    JSONObject json_boosters;

    /// <summary>
    /// Offline match against an AI shown as a named opponent. It enables the random side swap in
    /// LevelReady, the matching wait in StartLevel and the random thinking delays in PlayerAI.
    /// </summary>
    bool ai_battle = false;

    /// <summary>
    /// Set by the story difficulty checks in load_level_from_json. When true, load_entity scales
    /// health by level_difficulty_health and force by level_difficulty_force, which are fractions
    /// (0.25 means +25%).
    /// </summary>
    bool level_difficulty_apply = false;
    float level_difficulty_health = 0f;
    float level_difficulty_force = 0f;
    int level_difficulty_rate = 0;
    int level_difficulty_time = 0;

    /// <summary>
    /// The player the background AI pass works on. EZThread's work delegate takes no arguments, so
    /// PlayerAI stores the player here before starting it.
    /// </summary>
    game_player ai_player;
    /// <summary>
    /// Set while a PlayerAI coroutine is pending, so NextTurn does not start a second one. It is
    /// cleared at NextRound, after a booster use, and when the thread result arrives.
    /// </summary>
    bool ai_progress = false;

    /// <summary>
    /// Hashtables built by load_rules and passed to every player's AssignRules in LevelReady.
    /// </summary>
    List<System.Collections.Hashtable> level_rules = new List<System.Collections.Hashtable>();

    public string meta_level_id = "";
    public string meta_level_type = "";
    public string meta_bundle_version = "";
    public string ai_battle_username = "";
    public string ai_battle_userimage = "";

    /// <summary>
    /// Hero description per team, set from logged player.hero entries. get_team_hero falls back to
    /// app.hero when a team has none.
    /// </summary>
    Dictionary<int, System.Collections.Hashtable> team_hero = new Dictionary<int, System.Collections.Hashtable>();

    /// <summary>
    /// Scoring weights. GetEntityBestPlay rebuilds them for every unit, because behaviours
    /// overwrite some of them.
    /// </summary>
    Dictionary<string, float> ai_points = new Dictionary<string, float>();

    /// <summary>
    /// Number of upcoming AI turns on which ai_booster declines to use a booster.
    /// </summary>
    int ai_booster_turns_skip = 0;

    /// <summary>
    /// Idle voice prompts: the count of prompts since the last round or turn start widens the
    /// random gap each time.
    /// </summary>
    int idle_voices_times = 0;
    float idle_voices_seconds = 9f;
    float idle_voices_next = -1f;

    /// <summary>
    /// Last id handed out by generate_new_map_id; -1 until the first call.
    /// </summary>
    int next_map_id = -1;

    /// <summary>
    /// Memo of path, reach and range results keyed by their arguments. NextRound and NextTurn clear
    /// it because the results depend on where units stand.
    /// </summary>
    Dictionary<string, object> cache_calls = new Dictionary<string, object>();

    /// <summary>
    /// Level view highlights every alive unit. The unit selected when it began is kept here so it
    /// can be reselected on exit.
    /// </summary>
    bool _level_view = false;
    game_entity _level_view_entity_selected = null;

    public Material stitch_mat;

    /// <summary>
    /// Time before which the enemy move sound is not played again; log_entity_move pushes it 10 s
    /// ahead after each play.
    /// </summary>
    float next_call_to_audio_play_enemy_move;

    /// <summary>
    /// Booster waiting for a target tile. While it is set, tile clicks are offered to tile_booster
    /// first.
    /// </summary>
    game_booster selected_booster;

    /// <summary>
    /// Requires game_log_manager and game_battle on the same GameObject. The battle gets its back
    /// reference here, before Start runs.
    /// </summary>
    void Awake() {
        log = GetComponent<game_log_manager>();
        battle = GetComponent<game_battle>();
        battle.level = this;
        game_started = false;
    }

    /// <summary>
    /// Runs update_unit_buttons once so the unit button panel starts hidden, since nothing is
    /// selected yet.
    /// </summary>
    void Start() {
        game_started = false;
        log.clear();
        log.level = this;
        queue = new List<game_cmd>();
        StartCoroutine(update_unit_buttons());
    }

    /// <summary>
    /// Players are appended in call order; LevelReady later filters and sorts them.
    /// </summary>
    public game_player AddPlayer(string title, bool human, bool local, int team) {
        var player = new game_player();
        player.title = title;
        player.human = human;
        player.local = local;
        player.team = team;
        player.level = this;
        players.Add(player);
        return player;
    }

    /// <summary>
    /// Copies the level limits into the player, gives it every unit of its team, and sets
    /// round_order from the team's position in level_rounds_order. Example: with "1,-1,0", team -1
    /// gets round_order 1. A team missing from the list keeps its previous round_order, and a
    /// non-numeric entry makes int.Parse throw.
    /// </summary>
    void StartPlayer(game_player player) {
        // No per-round turn limit is expressed as 9999 turns.
        player.turns_per_round = level_turns_per_round > 0 ? level_turns_per_round.GetValue() : 9999;
        if (level_seconds_per_level > 0) player.seconds_per_level = level_seconds_per_level;
        if (level_seconds_per_round > 0) player.seconds_per_round = level_seconds_per_round;
        if (level_seconds_per_turn > 0) player.seconds_per_turn = level_seconds_per_turn;
        foreach (var entity in level_entities) {
            if (entity.team != player.team) continue;
            player.entities.Add(entity);
            entity.player = player;
        }
        string[] sides = level_rounds_order.GetValue().Split(new string[] { "," }, System.StringSplitOptions.None);
        for (int i = 0; i < sides.Length; i++) {
            if (int.Parse(sides[i]) != player.team) continue;
            player.round_order = i;
        }
    }

    /// <summary>
    /// Stores the level identity and forwards it to the log. A non-numeric level id or bundle
    /// version becomes 0, because TryParse writes 0 on failure.
    /// </summary>
    public void set_meta(string _level_id, string _level_type, int _level_number, string _bundle_version) {
        meta_level_id = _level_id;
        meta_level_type = _level_type;
        meta_level_number = _level_number;
        meta_bundle_version = _bundle_version;
        int id = 0;
        int.TryParse(_level_id, out id);
        int rev = 0;
        int.TryParse(_bundle_version, out rev);
        log.meta(id, meta_level_type, rev);
    }

    /// <summary>
    /// Logs the hero as a player.hero entry. If every player is local, all players get the entry;
    /// once any player is remote, only local players do, so each side sends only its own hero.
    /// </summary>
    public void set_hero(System.Collections.Hashtable hero) {
        bool battle_ai = false;
        foreach (var player in players) {
            if (player.local) continue;
            battle_ai = true;
        }
        foreach (var player in players) {
            bool show_log = false;
            if (player.local) show_log = true;
            if (!battle_ai) show_log = true;
            if (!show_log) continue;
            log.add(player, "player.hero", 0, 0, helper.json_encode(hero));
        }
    }

    /// <summary>
    /// The team's logged hero if one is known, otherwise the app's hero from
    /// app.hero.GetHero(true).
    /// </summary>
    public System.Collections.Hashtable get_team_hero(int team) {
        System.Collections.Hashtable hero;
        if (team_hero.ContainsKey(team)) {
            hero = team_hero[team];
        } else {
            hero = app.hero.GetHero(true);
        }
        return hero;
    }

    /// <summary>
    /// Null before the first round or when players is empty.
    /// </summary>
    public game_player GetCurrentPlayer() {
        if (current_player < 0) return null;
        if (players.Count < 1) return null;
        return players[current_player];
    }

    /// <summary>
    /// The last player in list order that is both human and local. It is null when there is none,
    /// as after log_player_ai turns the remaining players into local CPUs.
    /// </summary>
    public game_player GetLocalPlayer() {
        game_player player = null;
        foreach (var player_find in players) {
            if (!player_find.human) continue;
            if (!player_find.local) continue;
            player = player_find;
        }
        return player;
    }

    /// <summary>
    /// First player with that team, or null when the team had no units and was dropped in
    /// LevelReady.
    /// </summary>
    public game_player GetPlayerByTeam(int team) {
        foreach (var p in players) {
            if (p.team != team) continue;
            return p;
        }
        return null;
    }

    /// <summary>
    /// Also true when both are null, as in a match with no human local player before the first
    /// round.
    /// </summary>
    bool is_local_player() {
        if (GetCurrentPlayer() == GetLocalPlayer()) return true;
        return false;
    }

    /// <summary>
    /// False when the current player is the local one; otherwise true only when the local player
    /// lists it among its enemies.
    /// </summary>
    bool is_current_player_is_enemy_of_local_player() {
        var player = GetCurrentPlayer();
        var local_player = GetLocalPlayer();
        if (player == local_player) return false;
        if (local_player.enemies.Contains(player)) return true;
        return false;
    }

    /// <summary>
    /// Needs both a name and an image, or does nothing. Offline it turns on ai_battle, which
    /// LevelReady and StartLevel read; in multiplayer it only shows the opponent's name and image.
    /// </summary>
    public void SetBattleAI(string username, string userimage) {
        if (string.IsNullOrEmpty(username)) return;
        if (string.IsNullOrEmpty(userimage)) return;
        if (!battle.is_multiplayer) {
            ai_battle = true;
        }
        ai_battle_username = username;
        ai_battle_userimage = userimage;
        if (battle.is_multiplayer) {
            app.ui.set_right_user_image(ai_battle_userimage);
            app.ui.set_right_user_name(ai_battle_username);
        }
        return;
    }

    public void SetMultiplayer(string _battle_token, string _battle_friend_type, string _battle_friend_val) {
        battle.battle_init(_battle_token, _battle_friend_type, _battle_friend_val);
    }

    /// <summary>
    /// Second phase, after load_level_from_json: sets audio, UI and camera, creates the three
    /// players, links friends and enemies, assigns rules and boosters, then starts the level. Side
    /// codes are 1 for a local human, -1 for a local CPU and any other value for a remote player.
    /// Offline, civilians are a local CPU.
    /// </summary>
    public void LevelReady(float delay, int player_side, int enemy_side) {
        app.audioManager.play_level(level_id);
        app.ui.SetLevel(this);
        cam.ResetCameraToLevel();
        cam.level = this;
        cam.SetBounds(level_width, level_height);

        // Replaying a story level below the current campaign level gives no loot.
        if (meta_level_type == "story" && vars.campaign_level(-1) > meta_level_number) {
            level_strip_loot = 1;
        }

        app.ui.ui_turns_count_down.SetActive(false);
        app.ui.ui_turns_count_up.SetActive(false);
        app.ui.TurnSecondsContainer.alpha = 0f;
        app.ui.RoundSecondsContainer.alpha = 0f;
        app.ui.LevelSecondsContainer.alpha = 0f;

        int civilian_side = -1;

        // Multiplayer makes all three players remote. Ready logs then drive the start through
        // PlayerReadyHandle.
        if (battle.is_multiplayer) {
            player_side = 0;
            enemy_side = 0;
            civilian_side = 0;
        } else {
            // In an AI battle the sides are swapped about half of the time: player_side 1 and
            // enemy_side -1 become -1 and 1, so the human plays team -1.
            if (ai_battle) {
                if (Random.Range(0f, 1f) > 0.5f) {
                    player_side = player_side * -1;
                    enemy_side = enemy_side * -1;
                }
            }
        }

        // When team -1 is the human side, every tile swaps its player and enemy colours.
        if (enemy_side == 1) {
            foreach (var tile in level_tiles) {
                tile.swap_colors_of_player_and_enemy();
            }
        }

        if (player_side == 1) {
            AddPlayer("Player", true, true, 1);
        } else if (player_side == -1) {
            AddPlayer("CPU", false, true, 1);
        } else {
            AddPlayer("Remote", false, false, 1);
        }

        if (enemy_side == 1) {
            AddPlayer("Player", true, true, -1);
        } else if (enemy_side == -1) {
            AddPlayer("CPU", false, true, -1);
        } else {
            AddPlayer("Remote", false, false, -1);
        }

        if (civilian_side == 1) {
            AddPlayer("Player", true, true, 0);
        } else if (civilian_side == -1) {
            AddPlayer("CPU", false, true, 0);
        } else {
            AddPlayer("Remote", false, false, 0);
        }

        // Players without units are dropped before sorting. A level without civilians therefore
        // has only two players, and current_player indexes this filtered list, sorted by
        // round_order.
        List<game_player> _players = new List<game_player>();
        foreach (var player in players) {
            StartPlayer(player);
            if (player.entities.Count < 1) continue;
            _players.Add(player);
        }
        players = _players;
        players.Sort(delegate(game_player p1, game_player p2) { return p1.round_order.CompareTo(p2.round_order); });
        // Each ordered pair is classed once, a player with itself included, so every player is its
        // own friend. Civilians (team 0) are friends with level_civilians_side: with side 1, teams
        // 1 and 0 are friends and -1 is the enemy of both.
        foreach (var player in players) {
            foreach (var p in players) {
                bool friends = false;
                if (player.team == p.team) friends = true;
                if (player.team == level_civilians_side && p.team == 0) friends = true;
                if (player.team == 0 && p.team == level_civilians_side) friends = true;
                if (friends) {
                    player.friends.Add(p);
                } else {
                    player.enemies.Add(p);
                }
            }
        }
        foreach (var player in players) {
            player.AssignRules(level_rules);
        }
        // The boosters JSON saved during loading is applied here, first to the shared UI buttons
        // and then to each player's own counts.
        load_boosters(json_boosters);
        foreach (var player in players) {
            player.ai_boosters_pre = level_ai_boosters_pre;
            player.load_boosters(json_boosters);
        }
        // Multiplayer waits for every player's ready log. Offline, the hero is logged and the
        // level starts after the delay.
        if (battle.is_multiplayer) {
            StartCoroutine(StartMultiplayer(delay));
        } else {
            set_hero(app.hero.GetHero(false));
            app.audioManager.play_level_start();
            StartCoroutine(StartLevel(delay));
        }
    }

    /// <summary>
    /// Rounds do not begin here. battle_start is called, and PlayerReadyHandle starts the first
    /// round only when every player has been marked ready by a log.
    /// </summary>
    IEnumerator StartMultiplayer(float delay) {
        yield return new WaitForSeconds(delay);
        vars.queue_push("level.start", "", null, null, meta_level_id, null, null, null, null);
        app.LogEvent("LevelStart", "LevelId", level_id.ToString(), 1);
        app.ui.loader.HideFast();
        battle.battle_start();
    }

    /// <summary>
    /// Runs on every ready log and starts the game once, when every player is ready. game_started
    /// keeps a later call from starting it again.
    /// </summary>
    public void PlayerReadyHandle() {
        if (game_started) return;
        if (!battle.is_multiplayer) return;
        foreach (var player in players) {
            if (!player.ready) return;
        }
        app.LogEvent("LevelStart", "LevelId", level_id.ToString(), 1);
        game_started = true;
        app.ui.level_bottom_buttons.gameObject.SetActive(false);
        app.ui.level_skip_story.SetActive(true);
        app.ui.matching.Hide();
        app.audioManager.play_level_start();
        NextRound();
        log.play(in_story);
        return;
    }

    /// <summary>
    /// Offline start after the given delay. In an AI battle a matching screen is shown for a random
    /// 3 to 27 s, with a 30-second countdown, before the opponent's name and image appear.
    /// </summary>
    IEnumerator StartLevel(float delay) {
        yield return new WaitForSeconds(delay);
        vars.queue_push("level.start", "", null, null, meta_level_id, null, null, null, null);
        app.LogEvent("LevelStart", "LevelId", level_id.ToString(), 1);
        app.ui.loader.HideFast();

        if (ai_battle) {
            float wait = Random.Range(3f, 27f);
            app.ui.matching.Show();
            app.ui.matching.set_ai_user(ai_battle_username, ai_battle_userimage);
            app.ui.matching.set_waitting_time(Time.realtimeSinceStartup + 30f);
            yield return new WaitForSeconds(wait);
            app.ui.set_right_user_image(ai_battle_userimage);
            app.ui.set_right_user_name(ai_battle_username);
            app.ui.matching.Hide();
        }

        app.ui.level_bottom_buttons.gameObject.SetActive(false);
        app.ui.level_skip_story.SetActive(true);
        game_started = true;
        NextRound();

        string commands = "";
        if (string.IsNullOrEmpty(commands)) {
            log.play(in_story);
        } else {
            StartCoroutine(log.load_remote_log(commands));
        }
    }

    /// <summary>
    /// The only writer of interactive; camera dragging follows it.
    /// </summary>
    void set_interactive(bool state) {
        interactive = state;
        cam.draggable = interactive;
    }

    /// <summary>
    /// Common ending for every result: freezes input, clears marks and selection, switches to the
    /// main music and queues a level.win or level.lose event. Every caller checks game_ended first,
    /// so this runs once per level.
    /// </summary>
    void EndLevel(bool win) {
        booster_unselect(false);

        if (win) {
            app.LogEvent("LevelWin", "LevelId", level_id.ToString(), 1);
        } else {
            app.LogEvent("LevelLose", "LevelId", level_id.ToString(), 1);
        }

        game_ended = true;
        set_interactive(false);
        // Dragging is turned back on after set_interactive(false) turned it off, so the map can
        // still be moved after the end.
        cam.draggable = true;
        mark_to_clear(null);
        update_level_buttons();

        StartCoroutine(update_unit_buttons());

        if (selected_entity) {
            booster_unselect(false);
            selected_entity.select(false);
            selected_entity = null;
        }

        app.audioManager.play_main(0);

        // For the current story level this passes 1 to difficulty_count. load_level_from_json
        // reads that value back as attempts through difficulty_count(-1).
        if (meta_level_type == "story" && vars.campaign_level(-1) == meta_level_number) {
            vars.difficulty_count(1);
        }

        vars.queue_push(win ? "level.win" : "level.lose", "", null, null, meta_level_id, null, null, null, null);
    }

    /// <summary>
    /// Admin levels only show a text; other levels show the lose dialog. The timer texts are forced
    /// to zero.
    /// </summary>
    void EndLevelTimesUp() {
        if (game_ended) return;
        EndLevel(false);
        app.ui.TurnSecondsText.text = "00:00";
        app.ui.RoundSecondsText.text = "00:00";
        app.ui.LevelSecondsText.text = "00:00";
        if (meta_level_type == "admin") {
            app.ui.TurnDescription.text = "Game Over / Time's up / You lose";
            return;
        }
        app.ui.level_dialog.show_lose(meta_level_id, meta_level_type, meta_level_number.ToString());
        app.audioManager.play_level_lose();
    }

    void EndLevelRoundsLimit() {
        if (game_ended) return;
        EndLevel(false);
        app.ui.RoundsText.text = "0";
        if (meta_level_type == "admin") {
            app.ui.TurnDescription.text = "Game Over / No more rounds / You lose";
            return;
        }
        app.ui.level_dialog.show_lose(meta_level_id, meta_level_type, meta_level_number.ToString());
        app.audioManager.play_level_lose();
    }

    /// <summary>
    /// Advances the campaign only when this level is not below the saved campaign level, so replays
    /// do not move it. The win product is requested only when loot is not stripped and the product
    /// reports itself active.
    /// </summary>
    void EndLevelMissionCompleted() {
        if (game_ended) return;
        EndLevel(true);
        if (meta_level_type == "admin") {
            app.ui.TurnDescription.text = "Game Over / Mission completed / You won";
            return;
        }
        app.ui.level_dialog.show_win(meta_level_id, meta_level_type, meta_level_number.ToString());
        app.audioManager.play_level_win();
        if (meta_level_type == "story" && vars.campaign_level(-1) <= meta_level_number) {
            vars.campaign_level(meta_level_number + 1);
            vars.difficulty_pass(true);
            vars.difficulty_count(0);
            vars.queue_push("campaign_level", "level_win", null, null, level_id.ToString(), null, null, vars.campaign_level(-1).ToString(), null);
        }
        if (meta_level_type == "challenge") {
            vars.level_wins(level_id.ToString(), true);
        }
        if (level_strip_loot == 0 && level_win_product != null) {
            var product = new game_product();
            product.load_by_json(level_win_product);
            if (product.is_active(false)) {
                vars.queue_push("get_product", "level_win", null, product.product_id.ToString(), level_id.ToString(), null, null, null, null);
            }
        }
        vars.queue_ping();
    }

    /// <summary>
    /// Same shape as the other endings: an admin level shows a text, any other level shows the lose
    /// dialog and sound.
    /// </summary>
    void EndLevelMissionFailed() {
        if (game_ended) return;
        EndLevel(false);
        if (meta_level_type == "admin") {
            app.ui.TurnDescription.text = "Game Over / Mission failed / You lose";
            return;
        }
        app.ui.level_dialog.show_lose(meta_level_id, meta_level_type, meta_level_number.ToString());
        app.audioManager.play_level_lose();
    }

    /// <summary>
    /// Ends the old player's round and passes control to the next active player in list order,
    /// wrapping at the end. The loop tries at most players.Count players; example: with three
    /// players and current_player 2 it tries 0, 1, then 2. With none active, the local player is
    /// logged as losing.
    /// </summary>
    void NextRound() {
        ai_progress = false;
        StartIdleVoices();
        booster_unselect(false);
        // Idle voices and booster state are reset even after the game ended; the rest is skipped.
        if (game_ended) return;
        clear_cache();
        set_interactive(false);

        update_level_buttons();

        game_player player_old = null;
        if (current_player > -1) {
            player_old = players[current_player];
            if (player_old != null) {
                player_old.end_round();
            }
        }

        game_player player_new = null;
        int idx = current_player;
        // Starting from -1 on the first call, the first increment gives index 0.
        for (int i = idx; i < idx + players.Count; i++) {
            current_player++;
            if (current_player >= players.Count) {
                current_player = 0;
            }
            if (players[current_player].active) {
                player_new = players[current_player];
                break;
            }
        }

        if (player_new == null) {
            Debug.Log("MissionFailed - no players");
            log.add(GetLocalPlayer(), "player.lose", 0, 0, "LevelMissionFailed");
            return;
        }

        // DetectGameEnd then either plays a story step or hands out the first turn.
        player_new.start_round();
        UpdateTurnDescription();
        StartCoroutine(DetectGameEnd());
    }

    /// <summary>
    /// Starts one unit action of the current player. Remote players only get the camera moved to
    /// their next ready unit, since their actions arrive as logs. A local human gets input and an
    /// auto-selected unit, and a local CPU gets one PlayerAI coroutine. A player with no turns left
    /// in the round moves play on to NextRound.
    /// </summary>
    void NextTurn() {
        StartIdleVoices();
        // Rounds are shown counting down when a limit exists, otherwise counting up.
        app.ui.ui_turns_count_down.SetActive(level_rounds_limit > 0);
        app.ui.ui_turns_count_up.SetActive(level_rounds_limit <= 0);
        booster_unselect(false);
        if (game_ended) return;
        clear_cache();
        set_interactive(false);

        var player = players[current_player];
        player.start_turn();
        var timeleft = player.seconds_left();
        // Only the container for the timer kind that seconds_left reports is shown.
        app.ui.TurnSecondsContainer.alpha = player.have_time_limit() && timeleft.Key == "turn" ? 1f : 0f;
        app.ui.RoundSecondsContainer.alpha = player.have_time_limit() && timeleft.Key == "round" ? 1f : 0f;
        app.ui.LevelSecondsContainer.alpha = player.have_time_limit() && timeleft.Key == "level" ? 1f : 0f;

        if (!player.local) {
            Debug.Log("NextTurn.turns_left_in_this_round=" + player.turns_left_in_this_round());
            if (player.turns_left_in_this_round() < 1) {
                NextRound();
            } else {
                var entity_ready = player.get_next_ready_entity_near(cam.getCenter());
                UpdateTurnDescription();
                cam.Focus(entity_ready.tile.transform.position, 0.5f, true, false);
            }
            return;
        }

        if (player.human) {
            if (player.turns_left_in_this_round() > 0) {
                set_interactive(true);
                var entity_ready = player.get_next_ready_entity_near(cam.getCenter());
                // The nearest ready unit is selected through the click path, so its action tiles
                // are marked as if it had been tapped.
                tile_clicked_wrapper(entity_ready.tile, 0, false, true);
                UpdateTurnDescription();
                update_level_buttons();
                // The round sound plays only at the first turn of the local player's round.
                if (player.turns_used_in_this_round() == 0 && is_local_player()) {
                    app.audioManager.play_level_round();
                }
            } else {
                NextRound();
            }
        } else {
            if (!ai_progress) {
                ai_progress = true;
                StartCoroutine(PlayerAI(player));
            }
        }
    }

    void UpdateMultiplayer() {
    }

    /// <summary>
    /// Runs at each round start and each time the command queue drains. It first plays pending
    /// story steps, leaves story mode once they are gone, then checks the rounds limit, mission
    /// failure and mission success in that order, and otherwise gives the next turn or round.
    /// Results are only logged as player.lose or player.win; the log_player_* handlers end the
    /// level.
    /// </summary>
    IEnumerator DetectGameEnd() {
        booster_unselect(false);

        if (game_ended) {
            cam.draggable = true;
            yield break;
        }

        // A queued story step ends this pass. The next drain of the queue calls back here for the
        // following one.
        if (NextStoryAction()) yield break;

        if (in_story) {
            app.ui.level_bottom_buttons.gameObject.SetActive(true);
            app.ui.level_skip_story.SetActive(false);
            in_story = false;
            if (GetLocalPlayer() != null) {
                GetLocalPlayer().update_clocks_after_story();
            }
        }

        if (current_player < 0) yield break;

        var player = players[current_player];

        // Without a human local player, the current player is judged instead.
        game_player local_player = null;
        foreach (var local_player_find in players) {
            if (!local_player_find.human) continue;
            if (!local_player_find.local) continue;
            local_player = local_player_find;
        }
        if (local_player == null) {
            local_player = player;
        }

        // Checked only on the local player's own turn. Example: limit 5 and current_round 6 give 5
        // - 6 + 1 = 0, so the level is lost.
        if (player == local_player && level_rounds_limit > 0 && (level_rounds_limit - player.current_round + 1) <= 0) {
            yield return new WaitForSeconds(0.5f);
            log.add(local_player, "player.lose", 0, 0, "LevelRoundsLimit");
            yield break;
        }

        if (local_player.isMissionFailed()) {
            yield return new WaitForSeconds(0.5f);
            Debug.Log("MissionFailed - " + local_player.title);
            Debug.Log(local_player.isMissionFailedReason());
            log.add(local_player, "player.lose", 0, 0, "LevelMissionFailed");
            yield break;
        }

        if (local_player.isMissionCompleted()) {
            yield return new WaitForSeconds(0.5f);
            log.add(local_player, "player.win", 0, 0, "LevelMissionCompleted");
            yield break;
        }

        if (player == local_player) {
            yield return new WaitForSeconds(0.1f);
        }

        // No ready unit left means this player's round is over.
        if (player.get_next_ready_entity() == null) {
            NextRound();
        } else {
            NextTurn();
        }
    }

    /// <summary>
    /// Whether from_entity, from where it stands and with its move-with-weapon range, can hit
    /// target_tile with to_entity standing on it. Any weapon target inside the square of side 2 *
    /// radius + 1 around the tile counts. The answer is cached per unit pair and tile until
    /// clear_cache runs.
    /// </summary>
    bool in_range(game_entity from_entity, game_entity to_entity, game_tile target_tile) {
        string cache_key = "in_range";
        cache_key += "_" + from_entity.instance_id.ToString();
        cache_key += "_" + to_entity.instance_id.ToString();
        cache_key += "_" + target_tile.instance_id.ToString();
        if (have_cache(cache_key)) return get_cache_bool(cache_key);

        if (!from_entity.has_weapon) return set_cache(cache_key, false);
        if (from_entity.entity_weapon_type == "none") return set_cache(cache_key, false);

        var occupant = target_tile.tile_entity;
        // to_entity is put on the tile only for the range query, so a bullet ray stops there as it
        // does at an occupied tile; the occupant is restored right after.
        target_tile.tile_entity = to_entity;
        var weapon_idx = get_weapon_idx(
            from_entity.entity_weapon_type.GetValue(),
            from_entity.entity_move_range_with_weapon.GetValue(),
            from_entity.tile.tile_x,
            from_entity.tile.tile_y,
            from_entity.entity_weapon_range_min.GetValue(),
            from_entity.entity_weapon_range_max.GetValue()
        );
        target_tile.tile_entity = occupant;

        // The window is a square, not a diamond: radius 1 checks the 9 tiles around and including
        // the target.
        for (int i = target_tile.tile_x - from_entity.entity_weapon_explode_radius.GetValue(); i <= target_tile.tile_x + from_entity.entity_weapon_explode_radius.GetValue(); i++) {
            for (int j = target_tile.tile_y - from_entity.entity_weapon_explode_radius.GetValue(); j <= target_tile.tile_y + from_entity.entity_weapon_explode_radius.GetValue(); j++) {
                var t = get_tile(i, j);
                if (!t) continue;
                var t_idx = get_idx(i, j);
                if (!weapon_idx.ContainsKey(t_idx)) continue;
                return set_cache(cache_key, true);
            }
        }
        return set_cache(cache_key, false);
    }

    /// <summary>
    /// Adds weight * factor to the play's score; the key must exist in ai_points. Example:
    /// move_toward_enemy 100 with factor 0.9 adds 90.
    /// </summary>
    void add_ai_points(string key, float factor, ref System.Collections.Hashtable row) {
        row["score"] = (float) row["score"] + ai_points[key] * factor;
    }

    /// <summary>
    /// Turns off evade or pursue once the followed unit or pickup is dead, and turns off any
    /// behaviour type not listed.
    /// </summary>
    void UpdateBehavior(game_entity entity) {
        if (!entity.entity_behavior_active) return;
        switch (entity.entity_behavior_type.GetValue()) {
            case "evade":
            case "pursue":
            {
                if (entity.entity_behavior_entity && !entity.entity_behavior_entity.alive) {
                    entity.entity_behavior_active = false;
                    break;
                }
                if (entity.entity_behavior_pickup && !entity.entity_behavior_pickup.alive) {
                    entity.entity_behavior_active = false;
                    break;
                }
                break;
            }
            case "guard":
            case "kamikaze":
            case "chicken":
            case "gather":
                break;
            default:
                entity.entity_behavior_active = false;
                break;
        }
    }

    /// <summary>
    /// Chooses one play for a unit. Candidates are weapon targets, move tiles the unit may end on,
    /// and a skip when there is no such move or a guard radius is below 1. Each is scored with
    /// ai_points; weapon plays that reach no enemy to hurt and no hurt friend to heal are dropped.
    /// The rest are sorted best first and one is picked using the unit's brain value.
    /// </summary>
    System.Collections.Hashtable GetEntityBestPlay(game_entity entity) {

        // Positive weights draw the unit toward a situation and negative ones push it away.
        // Behaviours below overwrite some of them for this unit only.
        ai_points = new Dictionary<string, float>();
        ai_points.Add("pickup_product", 5f);
        ai_points.Add("pickup_damage", -500f);
        ai_points.Add("pickup_kill", -5000f);
        ai_points.Add("pickup_heal", 500f);
        ai_points.Add("move_toward_friend", 75f);
        ai_points.Add("move_toward_enemy", 100f);
        ai_points.Add("move_near_friends", 500f);
        ai_points.Add("move_near_enemies", 500f);
        ai_points.Add("move_to_get_heal", 250f);
        ai_points.Add("move_away_from_attack", -1f);
        ai_points.Add("move_away_from_kill", -500f);
        ai_points.Add("move_to_heal_other", 500f);
        ai_points.Add("move_to_attack_other", 500f);
        ai_points.Add("move_to_kill_other", 1000f);
        ai_points.Add("weapon_friend_heal", 5000f);
        ai_points.Add("weapon_enemy_heal", -4900f);
        ai_points.Add("weapon_friend_damage", -2400f);
        ai_points.Add("weapon_enemy_damage", 2500f);
        ai_points.Add("weapon_friend_kill", -7400f);
        ai_points.Add("weapon_enemy_kill", 7500f);
        ai_points.Add("move_to_prev_tile", -500f);
        ai_points.Add("attack_entity_again", 1250f);
        ai_points.Add("attack_entity_back", 2500f);
        ai_points.Add("civilian_safe", -99999f);
        ai_points.Add("behavior_evade", 5000f);
        ai_points.Add("behavior_pursue", 5000f);
        ai_points.Add("behavior_guard_stay", 5000f);
        ai_points.Add("behavior_guard_leave", -5000f);
        ai_points.Add("rule_kill", 5000f);
        ai_points.Add("rule_protect", 5000f);
        ai_points.Add("rule_rescue", 5000f);
        ai_points.Add("rule_take", 5000f);
        ai_points.Add("rule_move_to", 5000f);

        game_tile behavior_evade_tile = null;
        game_tile behavior_pursue_tile = null;
        game_tile behavior_guard_tile = null;

        // Behaviour targets are read after UpdateBehavior, so a dead target leaves all three tiles
        // null.
        UpdateBehavior(entity);
        if (entity.entity_behavior_active) {
            switch (entity.entity_behavior_type.GetValue()) {
                case "evade":
                    if (entity.entity_behavior_entity) {
                        behavior_evade_tile = entity.entity_behavior_entity.tile;
                    } else if (entity.entity_behavior_pickup) {
                        behavior_evade_tile = entity.entity_behavior_pickup.tile;
                    } else if (entity.entity_behavior_tile) {
                        behavior_evade_tile = entity.entity_behavior_tile;
                    }
                    break;
                case "pursue":
                    if (entity.entity_behavior_entity) {
                        behavior_pursue_tile = entity.entity_behavior_entity.tile;
                    } else if (entity.entity_behavior_pickup) {
                        behavior_pursue_tile = entity.entity_behavior_pickup.tile;
                    } else if (entity.entity_behavior_tile) {
                        behavior_pursue_tile = entity.entity_behavior_tile;
                    }
                    break;
                case "guard":
                    if (entity.entity_behavior_tile) {
                        behavior_guard_tile = entity.entity_behavior_tile;
                    }
                    break;
                // Kamikaze ignores pickups and its own safety and is drawn strongly toward
                // enemies.
                case "kamikaze":
                    ai_points["pickup_product"] = 0f;
                    ai_points["pickup_damage"] = 0f;
                    ai_points["move_near_friends"] = 0f;
                    ai_points["move_near_enemies"] = 1000f;
                    ai_points["pickup_kill"] = 0f;
                    ai_points["pickup_heal"] = 0f;
                    ai_points["move_toward_friend"] = 0f;
                    ai_points["move_to_get_heal"] = 0f;
                    ai_points["move_away_from_attack"] = 0f;
                    ai_points["move_away_from_kill"] = 0f;
                    break;
                // Chicken avoids enemies and threats and drops the attack and helper incentives.
                case "chicken":
                    ai_points["pickup_product"] = 0f;
                    ai_points["pickup_heal"] = 0f;
                    ai_points["move_near_friends"] = 0f;
                    ai_points["move_near_enemies"] = 0f;
                    ai_points["move_toward_friend"] = 0f;
                    ai_points["move_toward_enemy"] = -5000f;
                    ai_points["move_to_get_heal"] = 0f;
                    ai_points["move_away_from_attack"] = 2500f;
                    ai_points["move_away_from_kill"] = 5000f;
                    ai_points["move_to_heal_other"] = 0f;
                    ai_points["move_to_attack_other"] = 0f;
                    ai_points["move_to_kill_other"] = 0f;
                    ai_points["attack_entity_again"] = 0f;
                    ai_points["attack_entity_back"] = 0f;
                    break;
                // Gather favours staying close to friends and getting healed, and drops attack
                // incentives.
                case "gather":
                    ai_points["pickup_product"] = 0f;
                    ai_points["pickup_heal"] = 0f;
                    ai_points["move_near_friends"] = 1000f;
                    ai_points["move_near_enemies"] = 0f;
                    ai_points["move_toward_friend"] = 5000f;
                    ai_points["move_toward_enemy"] = 0f;
                    ai_points["move_to_get_heal"] = 1000f;
                    ai_points["move_to_attack_other"] = 0f;
                    ai_points["move_to_kill_other"] = 0f;
                    break;
            }
        }

        // Kept as floats because they divide distances in the near-friends and near-enemies
        // factors.
        float enemy_total_left = entity.player.total_alive_enemies();
        float friends_total_left = entity.player.total_alive_friends();

        bool civilian_safe = false;
        // During the first level_civilian_safe_rounds rounds, unarmed civilians are ignored by
        // movement scoring and penalised as weapon targets.
        if (level_civilian_safe_rounds > 0 && entity.player.current_round <= level_civilian_safe_rounds) {
            civilian_safe = true;
        }

        var plays = new List<System.Collections.Hashtable>();

        // Each weapon target becomes one play. idx is the tile to move to before firing, or the
        // unit's own tile when the range result is -1 (fire in place).
        if (entity.has_weapon) {
            foreach (var item_weapon in get_weapon_idx(entity.entity_weapon_type.GetValue(), entity.entity_move_range_with_weapon.GetValue(), entity.tile.tile_x, entity.tile.tile_y, entity.entity_weapon_range_min.GetValue(), entity.entity_weapon_range_max.GetValue())) {
                plays.Add(new System.Collections.Hashtable() {
                    {"action", "weapon"},
                    {"idx", item_weapon.Value > -1 ? item_weapon.Value : get_idx(entity.tile)},
                    {"weapon_idx", item_weapon.Key},
                    {"score", 0f},
                    {"valid", true}
                });
            }
        }

        bool will_move_to_some_tile = false;
        if (entity.can_move) {
            var entity_movable = get_moveable_idx(entity.entity_move_range.GetValue(), entity.tile.tile_x, entity.tile.tile_y);
            if (entity_movable.Count > 0) {
                foreach (var item_movable in entity_movable) {
                    if (!allow_to_end_move_on_tile_idx(item_movable.Key, entity)) continue;
                    will_move_to_some_tile = true;
                    plays.Add(new System.Collections.Hashtable() {
                        {"action", "move"},
                        {"idx", item_movable.Key},
                        {"weapon_idx", -1},
                        {"score", 0f},
                        {"valid", true}
                    });
                }
            }
        }

        // A skip is offered only when no move is possible or the unit guards a tile with radius 0.
        bool need_to_skip = false;
        if (!will_move_to_some_tile) {
            need_to_skip = true;
        }
        if (behavior_guard_tile != null && entity.entity_behavior_radius < 1) {
            need_to_skip = true;
        }
        if (need_to_skip) {
            plays.Add(new System.Collections.Hashtable() {
                {"action", "skip"},
                {"idx", get_idx(entity.tile)},
                {"weapon_idx", -1},
                {"score", 0f},
                {"valid", true}
            });
        }

        // Distances are divided by width * height to give factors below 1. Example: on a 10 x 8
        // grid, a distance of 8 gives 8 / 80 = 0.1.
        int max_distance = level_width * level_height;

        for (int p = 0; p < plays.Count; p++) {
            var play = plays[p];
            var action = (string) play["action"];
            var idx = (int) play["idx"];
            var weapon_idx = (int) play["weapon_idx"];
            var tile = get_tile(idx);
            var tile_pickup = tile.tile_pickup;

            // Evade grows with distance from its target. The pursue factor grows with nearness,
            // and guard adds a stay or leave weight depending on whether the tile is within the
            // radius.
            if (behavior_evade_tile != null) {
                add_ai_points("behavior_evade", tile_distance(behavior_evade_tile, tile) / (float) max_distance, ref play);
            }
            if (behavior_pursue_tile != null) {
                add_ai_points("behavior_evade", 1f - tile_distance(behavior_pursue_tile, tile) / (float) max_distance, ref play);
            }
            if (behavior_guard_tile != null) {
                add_ai_points(tile_distance(behavior_guard_tile, tile) > entity.entity_behavior_radius ? "behavior_guard_leave" : "behavior_guard_stay", 1f, ref play);
            }

            // Live take-rule pickups pull every play toward them, scaled by nearness.
            foreach (var rule in entity.player.rules) {
                if (rule.pickup) {
                    if (!rule.pickup.alive || rule.action != "take") continue;
                    add_ai_points("rule_move_to", 1f - tile_distance(rule.pickup.tile, tile) / (float) max_distance, ref play);
                }
                // A rescue tile scores only when a rescue rule names this unit and the play's tile
                // is the unit's farthest reachable step toward it.
                if (tile.rescue_times > 0) {
                    if (rule.action != "rescue") continue;
                    if (rule.entity_map_id != entity.map_id) continue;
                    if (get_closest_idx_to_target(entity.entity_move_range.GetValue(), entity.tile.tile_x, entity.tile.tile_y, tile.tile_x, tile.tile_y) != idx) continue;
                    add_ai_points("rule_rescue", 1f, ref play);
                }
            }

            // Pickup on the candidate tile: take rules and products attract, heals attract only
            // hurt units, and damaging pickups repel, more so when their maximum force would kill.
            if (tile_pickup && tile_pickup.alive) {

                if (entity.player.is_take_rule(tile_pickup)) {
                    add_ai_points("rule_take", 1f, ref play);
                }

                if (tile_pickup.pickup_value_product != null) {
                    add_ai_points("pickup_product", 1f, ref play);
                }
                if (tile_pickup.pickup_mode == "heal") {
                    if (tile_pickup.pickup_force_min > 0) {
                        if (entity.entity_health < entity.entity_health_full) {
                            add_ai_points("pickup_heal", 1f, ref play);
                        }
                    }
                }
                if (tile_pickup.pickup_mode == "damage") {
                    if (tile_pickup.pickup_force_min > 0) {
                        int pickup_force = tile_pickup.pickup_force_max.GetValue();
                        add_ai_points("pickup_damage", 1f, ref play);
                        if (pickup_force > entity.entity_health) {
                            add_ai_points("pickup_kill", 1f, ref play);
                        }
                    }
                }
            }

            // Stepping back onto the previous tile is discouraged.
            if (entity.prev_tile && entity.prev_tile == tile) {
                add_ai_points("move_to_prev_tile", 1f, ref play);
            }

            // Nearest friend and enemy distances start at width * height, so any real distance is
            // smaller.
            int distance_min = level_width * level_height;
            game_entity friend_min = null;
            int distance_min_enemy = level_width * level_height;
            game_entity enemy_min = null;
            foreach (var entity_other in level_entities) {
                if (!entity_other.alive) continue;
                if (entity_other == entity) continue;
                var friends = entity.player.friends.Contains(entity_other.player);
                // The reachable tile farthest along this unit's path to the other unit. Several
                // bonuses below apply only when the play's tile is that tile.
                var closest_idx_to_target = get_closest_idx_to_target(entity.entity_move_range.GetValue(), entity.tile.tile_x, entity.tile.tile_y, entity_other.tile.tile_x, entity_other.tile.tile_y);
                int distance = tile_distance(entity_other.tile.tile_x, entity_other.tile.tile_y, tile.tile_x, tile.tile_y);
                if (closest_idx_to_target == idx) {
                    // Kill and protect targets pull the unit along its path to them.
                    if (entity.player.is_kill_rule(entity_other) || entity.player.is_protect_rule(entity_other)) {
                        float point = distance / (float) max_distance;
                        add_ai_points("rule_move_to", 1f - point, ref play);
                    }
                }
                if (friends) {
                    // Healers like being near friends. The factor is 1 - distance / (max_distance
                    // * friends left). Example: distance 10, max_distance 80, two friends: 1 - 10
                    // / 160 = 0.9375.
                    if (entity.can_heal) add_ai_points("move_near_friends", 1f - (distance / (max_distance * friends_total_left)), ref play);
                    // Only on-path tiles update the nearest friend distance used by
                    // move_toward_friend below.
                    if (entity.can_heal && closest_idx_to_target == idx && distance < distance_min) {
                        distance_min = distance;
                        friend_min = entity;
                    }
                    // Judged from the unit's present tile, so this adds equally to every candidate
                    // of the unit; only positive minimum force counts as healing.
                    if (entity.can_heal && entity_other.entity_health < entity_other.entity_health_full && in_range(entity, entity_other, entity_other.tile)) {
                        int weapon_force_min = entity.entity_weapon_force_min;
                        if (weapon_force_min < 0) weapon_force_min = 0;
                        if (weapon_force_min > 0) {
                            add_ai_points("move_to_heal_other", 1f, ref play);
                        }
                    }
                    // Asks whether the friend could heal this unit if it stood on the candidate
                    // tile.
                    if (entity_other.can_heal && entity.entity_health < entity.entity_health_full && in_range(entity_other, entity, tile)) {
                        int weapon_force_min = entity_other.entity_weapon_force_min;
                        if (weapon_force_min < 0) weapon_force_min = 0;
                        if (weapon_force_min > 0) {
                            add_ai_points("move_to_get_heal", 1f, ref play);
                        }
                    }
                } else {
                    // Unarmed civilians are left out while the safe rounds last.
                    if (civilian_safe && entity_other.team == 0 && entity_other.entity_weapon_type == "none") continue;
                    if (!friends) {
                        float point = distance / (max_distance * enemy_total_left);
                        // Units that cannot damage get the same factor negated, so they keep away
                        // from enemies.
                        add_ai_points("move_near_enemies", (1f - point) * (entity.can_damage ? 1f : -1f), ref play);
                        if (entity.can_damage && closest_idx_to_target == idx && distance < distance_min_enemy) {
                            distance_min_enemy = distance;
                            enemy_min = entity;
                        }
                        // Attack bonus for enemies in range from the present tile, with an extra
                        // bonus when maximum force covers their health.
                        if (entity.can_damage && in_range(entity, entity_other, entity_other.tile)) {
                            int weapon_force_max = entity.entity_weapon_force_max;
                            if (weapon_force_max < 0) weapon_force_max = 0;
                            if (weapon_force_max > 0) {
                                add_ai_points("move_to_attack_other", 1f, ref play);
                                if (weapon_force_max >= entity_other.entity_health) {
                                    add_ai_points("move_to_kill_other", 1f, ref play);
                                }
                            }
                        }
                        // Threat check with this unit placed on the candidate tile. The weights
                        // move_away_from_attack and move_away_from_kill are negative by default,
                        // so threatened tiles lose points.
                        if (entity_other.can_damage && in_range(entity_other, entity, tile)) {
                            int weapon_force_max = entity_other.entity_weapon_force_max;
                            if (weapon_force_max < 0) weapon_force_max = 0;
                            if (weapon_force_max > 0) {
                                add_ai_points("move_away_from_attack", 1f, ref play);
                                if (weapon_force_max >= entity.entity_health) {
                                    add_ai_points("move_away_from_kill", 1f, ref play);
                                }
                            }
                        }
                    }
                }
            }
            // friend_min and enemy_min only flag that an on-path unit was found; the distances
            // come from distance_min and distance_min_enemy.
            if (friend_min) {
                float point = (float) distance_min / (float) max_distance;
                add_ai_points("move_toward_friend", 1f - point, ref play);
            }
            if (enemy_min) {
                float point = (float) distance_min_enemy / (float) max_distance;
                add_ai_points("move_toward_enemy", 1f - point, ref play);
            }

            // Blast scoring for weapon plays: every tile within Manhattan radius of the aimed tile
            // except the shooter's own, counting only alive units.
            if (action == "weapon") {
                bool target_any_enemy = false;
                var target_tile = get_tile(weapon_idx);
                for (int i = target_tile.tile_x - entity.entity_weapon_explode_radius.GetValue(); i <= target_tile.tile_x + entity.entity_weapon_explode_radius.GetValue(); i++) {
                    for (int j = target_tile.tile_y - entity.entity_weapon_explode_radius.GetValue(); j <= target_tile.tile_y + entity.entity_weapon_explode_radius.GetValue(); j++) {
                        var t = get_tile(i, j);
                        if (!t) continue;
                        // The square loop is trimmed to a diamond here; radius 1 keeps the aimed
                        // tile and its four neighbours.
                        if (tile_distance(t, target_tile) > entity.entity_weapon_explode_radius.GetValue()) continue;
                        if (t == entity.tile) continue;
                        var t_e = t.tile_entity;
                        if (!t_e) continue;
                        if (!t_e.alive) continue;
                        var t_f = entity.player.friends.Contains(t_e.player);
                        // Healers score hurt units only and never fall through to damage scoring.
                        // Healing a friend is what marks a heal play as useful.
                        if (entity.can_heal) {
                            if (entity.entity_weapon_force_min > 0) {
                                if (t_e.entity_health < t_e.entity_health_full) {
                                    if (entity.player.is_protect_rule(t_e)) {
                                        add_ai_points("rule_protect", 1f, ref play);
                                    }
                                    if (t_f) {
                                        target_any_enemy = true;
                                        add_ai_points("weapon_friend_heal", 1f, ref play);
                                    } else {
                                        add_ai_points("weapon_enemy_heal", 1f, ref play);
                                    }
                                }
                            }
                            continue;
                        } else if (entity.can_damage) {
                            // Hitting an unarmed civilian during the safe rounds costs -99999,
                            // which puts such a play at the bottom.
                            if (civilian_safe && t_e.team == 0 && t_e.entity_weapon_type == "none") {
                                add_ai_points("civilian_safe", 1f, ref play);
                            }

                            int weapon_force_max = entity.entity_weapon_force_max;
                            int weapon_force_min = entity.entity_weapon_force_min;
                            if (weapon_force_max < 0) weapon_force_max = 0;
                            if (weapon_force_min < 0) weapon_force_min = 0;
                            if (weapon_force_max > 0) {
                                if (entity.player.is_kill_rule(t_e)) {
                                    add_ai_points("rule_kill", 1f, ref play);
                                }
                                if (!t_f) target_any_enemy = true;
                                if (t_f) add_ai_points("weapon_friend_damage", 1f, ref play);
                                else add_ai_points("weapon_enemy_damage", 1f, ref play);
                                if (weapon_force_max >= t_e.entity_health) {
                                    if (t_f) add_ai_points("weapon_friend_kill", 1f, ref play);
                                    else add_ai_points("weapon_enemy_kill", 1f, ref play);
                                }
                                // Attacks on the unit hit last time, and on units whose last
                                // target was this unit, get extra weight.
                                if (!t_f && t_e == entity.prev_target) {
                                    add_ai_points("attack_entity_again", 1f, ref play);
                                }
                                if (!t_f && t_e.prev_target == entity) {
                                    add_ai_points("attack_entity_back", 1f, ref play);
                                }
                            }
                        }
                    }
                }
                // A weapon play that neither damages an enemy nor heals a hurt friend is removed
                // below.
                if (!target_any_enemy) {
                    play["valid"] = false;
                }
            }
        }

        var plays_valid = new List<System.Collections.Hashtable>();
        foreach (var p in plays) {
            if ((bool) p["valid"]) plays_valid.Add(p);
        }
        plays = plays_valid;
        // Sorted by score, highest first.
        plays.Sort(delegate(System.Collections.Hashtable p1, System.Collections.Hashtable p2) { return ((float) p2["score"]).CompareTo((float) p1["score"]); });

        // Brain picks the play. Walking from the best, each play is taken with probability brain /
        // 100 (clamped to 0..1), and the worst play is the fallback. Example: brain 80 takes the
        // best 80% of the time and the second 16%.
        float chance = Mathf.Clamp(entity.brain.GetValue() / 100f, 0f, 1f);
        System.Random random = new System.Random();
        int chosen_play = plays.Count - 1;
        for (int j = 0; j < plays.Count; j++) {
            if ((float) random.NextDouble() > chance) continue;
            chosen_play = j;
            break;
        }
        var chosen_play_hash = plays[chosen_play];
        // The chosen rank and the number of candidates travel with the play.
        chosen_play_hash["current"] = chosen_play;
        chosen_play_hash["total"] = plays.Count;
        return chosen_play_hash;
    }

    /// <summary>
    /// Runs on a background thread through EZThread. It asks GetEntityBestPlay for every alive unit
    /// of ai_player that has not acted this round and keeps the unit whose chosen play scores
    /// highest.
    /// </summary>
    object AiThread() {
        var player = ai_player;
        game_entity chosen_entity = null;
        System.Collections.Hashtable chosen_plays = null;
        float chosen_score = 0f;
        foreach (var entity in player.entities) {
            if (!entity.alive) continue;
            if (entity.turn_used_this_round) continue;
            var entity_bestplay = GetEntityBestPlay(entity);
            float score = (float) entity_bestplay["score"];
            // The first unit is always taken, even with a negative score; later units must beat it
            // strictly.
            if (score > chosen_score || chosen_entity == null) {
                chosen_score = score;
                chosen_entity = entity;
                chosen_plays = entity_bestplay;
            }
        }
        return new System.Collections.Hashtable() {
            {"entity", chosen_entity},
            {"play", chosen_plays}
        };
    }

    /// <summary>
    /// Back from the thread: clears ai_progress and plays the result through a coroutine on this
    /// component.
    /// </summary>
    void AiThreadComplete(object result) {
        ai_progress = false;
        var ai_result = (System.Collections.Hashtable) result;
        StartCoroutine(PlayPlayerAI((game_entity) ai_result["entity"], (System.Collections.Hashtable) ai_result["play"]));
    }

    /// <summary>
    /// Lets the AI spend its turn on a booster. While ai_booster_turns_skip is positive it counts
    /// down and declines; after a use it waits 1 to 3 further turns, since Random.Range(0, 3)
    /// returns 0, 1 or 2. Returns true when a booster was used, which ends PlayerAI for this turn.
    /// </summary>
    bool ai_booster() {
        if (ai_booster_turns_skip > 0) {
            ai_booster_turns_skip--;
            return false;
        }

        var name = ai_player.use_booster();
        if (string.IsNullOrEmpty(name)) return false;

        game_booster go_booster = null;
        foreach (var booster in boosters) {
            if (booster.booster_name != name) continue;
            go_booster = booster;
            break;
        }
        if (go_booster == null) return false;
        ai_booster_turns_skip += Random.Range(0, 3) + 1;

        go_booster.ai_use(ai_player);
        Debug.Log("ai_booster / ai_progress=" + ai_progress.ToString());

        ai_progress = false;
        return true;
    }

    /// <summary>
    /// Turns the chosen play into log entries after focusing the camera for half a second; a skip
    /// is logged at once.
    /// </summary>
    IEnumerator PlayPlayerAI(game_entity entity, System.Collections.Hashtable play) {
        if (game_ended) yield break;
        var play_action = (string) play["action"];
        if (play_action == "weapon") {
            cam.Focus(entity.tile.transform.position, 0.5f, true, false);
            float delay = 0.5f;
            yield return new WaitForSeconds(delay);
            // An attack play whose move tile is the unit's own tile is logged as a
            // fire-without-moving.
            if ((int) play["idx"] == get_idx(entity.tile)) {
                play_entity_turn(entity, -1, (int) play["weapon_idx"]);
            } else {
                play_entity_turn(entity, (int) play["idx"], (int) play["weapon_idx"]);
            }
        } else if (play_action == "move") {
            cam.Focus(entity.tile.transform.position, 0.5f, true, false);
            float delay = 0.5f;
            yield return new WaitForSeconds(delay);
            play_entity_turn(entity, (int) play["idx"], -1);
        } else {
            play_entity_turn_skip(entity);
        }
    }

    /// <summary>
    /// Local CPU turn. It moves on to NextRound when no turns are left. Otherwise it may wait,
    /// tries a booster, and else starts the background play search.
    /// </summary>
    IEnumerator PlayerAI(game_player player) {
        if (game_ended) yield break;
        UpdateTurnDescription();
        if (player.turns_left_in_this_round() <= 0) {
            NextRound();
        } else if (player.turns_left_in_this_round() > 0) {

            float delay = 0f;
            // A random 0.5 to 3.5 s pause in an AI battle or a stopped multiplayer battle; other
            // CPU turns start at once.
            if (ai_battle) delay = Random.Range(0.5f, 3.5f);
            if (battle.is_multiplayer && battle.stopped) {
                delay = Random.Range(0.5f, 3.5f);
            }
            if (delay > 0f) {
                yield return new WaitForSeconds(delay);
            }

            ai_player = player;
            if (ai_booster()) {
                yield break;
            }

            // The play search runs off the main thread; AiThreadComplete continues on completion.
            EZThread.ExecuteInBackground(AiThread, AiThreadComplete);
        } else {
            NextRound();
        }
    }

    /// <summary>
    /// Rounds show the remaining count when limited: limit 5 in round 2 shows 5 - 2 + 1 = 4.
    /// Without a limit the round number is shown.
    /// </summary>
    void UpdateTurnDescription() {
        var player = players[current_player];
        app.ui.TurnDescription.text = is_local_player() ? "YOUR TURN" : "ENEMY TURN";
        app.ui.RoundsText.text = (level_rounds_limit > 0 ? level_rounds_limit - player.current_round + 1 : player.current_round).ToString();
        app.ui.TurnLeftText.text = player.turns_left_in_this_round().ToString();
        app.ui.ui_turns_count_down.SetActive(level_rounds_limit > 0);
        app.ui.ui_turns_count_up.SetActive(level_rounds_limit <= 0);
    }

    /// <summary>
    /// Timers run only during the local player's own active turn, outside the story, before the
    /// end, and when that player has a time limit.
    /// </summary>
    bool UpdateTimersRequired() {
        if (game_ended) return false;
        if (in_story) return false;
        if (players.Count < 1) return false;
        if (current_player < 0) return false;
        var player = players[current_player];
        if (player == null) return false;
        if (!player.active) return false;
        if (player != GetLocalPlayer()) return false;
        if (!player.have_time_limit()) return false;
        return true;
    }

    /// <summary>
    /// Called from FixedUpdate. Shows the remaining time of the timer kind seconds_left names, and
    /// logs a loss for a local human once time is up.
    /// </summary>
    void UpdateTimers() {
        if (!UpdateTimersRequired()) {
            app.ui.TurnSecondsContainer.alpha = 0f;
            app.ui.RoundSecondsContainer.alpha = 0f;
            app.ui.LevelSecondsContainer.alpha = 0f;
            return;
        }
        
        var player = players[current_player];
        var timeleft = player.seconds_left();
        float timeleft_seconds = Mathf.CeilToInt(timeleft.Value);
        if (player.times_up()) {
            if (player.human && player.local) {
                log.add(GetLocalPlayer(), "player.lose", 0, 0, "LevelTimesUp");
            }
        }
        // Example: 125.3 s rounds up to 126, giving 2 minutes and 6 seconds, shown as 02:06.
        int seconds = (int) timeleft_seconds % 60;
        int minutes = ((int) timeleft_seconds - seconds) / 60;
        string text = (minutes < 10 ? "0" : "") + minutes + ":" + (seconds < 10 ? "0" : "") + seconds;
        switch (timeleft.Key) {
            case "level":
                app.ui.RoundSecondsContainer.alpha = 0f;
                app.ui.TurnSecondsContainer.alpha = 0f;
                app.ui.LevelSecondsContainer.alpha = 1f;
                app.ui.LevelSecondsText.text = text;
                break;
            case "round":
                app.ui.LevelSecondsContainer.alpha = 0f;
                app.ui.TurnSecondsContainer.alpha = 0f;
                app.ui.RoundSecondsContainer.alpha = 1f;
                app.ui.RoundSecondsText.text = text;
                break;
            case "turn":
                app.ui.LevelSecondsContainer.alpha = 0f;
                app.ui.RoundSecondsContainer.alpha = 0f;
                app.ui.TurnSecondsContainer.alpha = 1f;
                app.ui.TurnSecondsText.text = text;
                break;
            default:
                app.ui.LevelSecondsContainer.alpha = 0f;
                app.ui.RoundSecondsContainer.alpha = 0f;
                app.ui.TurnSecondsContainer.alpha = 0f;
                break;
        }
    }

    /// <summary>
    /// The first idle prompt comes 3 to 9 s after a round or turn starts.
    /// </summary>
    void StartIdleVoices() {
        idle_voices_times = 0;
        idle_voices_next = Time.realtimeSinceStartup + Random.Range(3f, idle_voices_seconds);
        return;
    }

    /// <summary>
    /// Plays an idle voice during the local player's interactive turn. Each prompt widens the next
    /// gap: after the third it is 3 to 27 s.
    /// </summary>
    void UpdateIdleVoices() {
        if (!interactive) return;
        if (!game_started) return;
        if (game_ended) return;
        if (Time.realtimeSinceStartup < idle_voices_next) return;
        idle_voices_times++;
        idle_voices_next = Time.realtimeSinceStartup + Random.Range(3f, idle_voices_seconds * idle_voices_times);
        if (GetCurrentPlayer() != GetLocalPlayer()) return;
        app.audioManager.play_idle();
    }

    void FixedUpdate() {
        UpdateTimers();
        UpdateIdleVoices();
    }

    /// <summary>
    /// Makes commands already queued finish at once and marks later story commands as skipped; does
    /// nothing outside the story.
    /// </summary>
    public void SkipStory() {
        if (!in_story) return;
        skip_story = true;
        foreach (var c in queue) {
            c.skip_now();
        }
    }

    /// <summary>
    /// Queues the commands of the next story step, starting now, and returns true. A step whose
    /// unit or tile is missing, whose path is empty, or whose type is unknown is passed over by
    /// calling itself again; false means the story is exhausted. DetectGameEnd calls this after
    /// each queue drain, so steps play one after another.
    /// </summary>
    bool NextStoryAction() {
        if (story_actions.Count < 1) return false;
        story_index++;
        // story_index keeps growing past the end, so every later call also returns false.
        if (story_index >= story_actions.Count) return false;

        var action = story_actions[story_index];
        game_cmd cmd = null;
        game_entity entity = null;
        game_entity entity2 = null;
        game_tile to_tile = null;
        game_pickup pickup = null;
        float startTime = Time.timeSinceLevelLoad;

        switch ((string) (action["action"])) {
            case "move":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = (game_tile) action["tile"];
                if (!to_tile) return NextStoryAction();
                // The path range is width * height, so any tile reachable around obstacles and
                // units works.
                List<int> story_path_idx = get_move_path_idx(level_width * level_height, entity.tile.tile_x, entity.tile.tile_y, to_tile.tile_x, to_tile.tile_y);
                if (story_path_idx.Count < 1) return NextStoryAction();
                // One move command per step, with chained starts. Example: three steps of 0.4 s
                // start at t, t + 0.4 and t + 0.8.
                for (int i = 0; i < story_path_idx.Count; i++) {
                    int story_path_idx_i = story_path_idx[i];

                    bool story_move_last_step = false;
                    if (i >= story_path_idx.Count - 1) story_move_last_step = true;

                    float story_move_time = entity.custom.get_seconds_to_move_one_tile();
                    cmd = new game_cmd();
                    cmd.skip = skip_story;
                    cmd.cam = cam;
                    cmd.entity = entity;
                    cmd.to_tile = get_tile(story_path_idx_i);
                    cmd.cmd = game_cmd.cmd_type.move;
                    cmd.start = startTime;
                    cmd.duration = story_move_time;
                    queue.Add(cmd);
                    pickup = cmd.to_tile.tile_pickup;
                    // Pickups that rise when passed are elevated on intermediate steps only, for
                    // twice the time of a step.
                    if (pickup && pickup.elevate_when_entity_pass && !story_move_last_step) {
                        cmd = new game_cmd();
                        cmd.skip = skip_story;
                        cmd.cam = cam;
                        cmd.pickup = pickup;
                        cmd.to_tile = get_tile(story_path_idx_i);
                        cmd.cmd = game_cmd.cmd_type.elevate;
                        cmd.start = startTime;
                        cmd.duration = story_move_time + story_move_time * 1f;
                        queue.Add(cmd);
                    }
                    startTime = startTime + story_move_time;
                }
                return true;
            case "weapon":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                entity2 = get_entity_by_map_id((int) action["target"]);
                if (!entity2) return NextStoryAction();
                // Focus and look start together; the attack starts when the turn has finished.
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = entity.tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = entity2.tile;
                cmd.cmd = game_cmd.cmd_type.look;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_seconds_to_turn();
                queue.Add(cmd);
                // The attack begins after the look duration; a weapon step queues no damage.
                startTime += cmd.duration;

                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = entity2.tile;
                cmd.cmd = game_cmd.cmd_type.attack;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_seconds_of_weapon_use();
                queue.Add(cmd);
                startTime += cmd.duration;
                return true;

            case "hit":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = entity.tile;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = entity.tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.hit;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_scconds_of_hit();
                queue.Add(cmd);
                return true;
            case "look":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = (game_tile) action["tile"];
                if (!to_tile) return NextStoryAction();
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = entity.tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.look;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_seconds_to_turn();
                queue.Add(cmd);
                startTime += cmd.duration;
                return true;
            case "heal":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = entity.tile;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.heal;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_scconds_of_heal();
                queue.Add(cmd);
                return true;
            case "kill":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = entity.tile;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = entity.tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.die;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_scconds_of_kill();
                queue.Add(cmd);
                startTime += cmd.duration;
                // The unit is marked dead and removed from its tile when the step is queued,
                // before the die animation plays; the fade starts after it.
                if (to_tile) to_tile.tile_entity = null;
                entity.tile = null;
                entity.alive = false;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.fadeOut;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_scconds_of_fade();
                queue.Add(cmd);
                return true;
            case "speak":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = entity.tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.cmd = game_cmd.cmd_type.speak;
                cmd.start = startTime;
                // The speech command lasts as long as prepare_speak returns for the text.
                cmd.duration = entity.prepare_speak((string) action["text"]);
                queue.Add(cmd);
                return true;
            // Two focus commands back to back on the same tile: 0.5 s and then 1 s.
            case "focus":
                to_tile = (game_tile) action["tile"];
                if (!to_tile) return NextStoryAction();
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 0.5f;
                queue.Add(cmd);
                startTime += cmd.duration;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.focus;
                cmd.start = startTime;
                cmd.duration = 1f;
                queue.Add(cmd);
                return true;
            case "fade":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = entity.tile;
                // Fade and elevate remove the unit from play at once, as kill does.
                if (to_tile) to_tile.tile_entity = null;
                entity.tile = null;
                entity.alive = false;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.fadeOut;
                cmd.start = startTime;
                cmd.fadeOutDuration = 0.25f;
                cmd.duration = 0.25f;
                queue.Add(cmd);
                return true;
            case "elevate":
                entity = get_entity_by_map_id((int) action["entity"]);
                if (!entity) return NextStoryAction();
                to_tile = entity.tile;
                if (to_tile) to_tile.tile_entity = null;
                entity.tile = null;
                entity.alive = false;
                cmd = new game_cmd();
                cmd.skip = skip_story;
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = to_tile;
                cmd.cmd = game_cmd.cmd_type.entity_rescue;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_scconds_of_heal() * 2;
                queue.Add(cmd);
                return true;
        }
        return NextStoryAction();
    }

    /// <summary>
    /// Toggles level view. Entering highlights every alive unit and clears normal marks; calling
    /// again leaves the mode and reselects the remembered unit if it still lives. A false state or
    /// a non-interactive level just leaves the mode without reselecting.
    /// </summary>
    private void level_view(bool state) {
        StartCoroutine(update_unit_buttons());
        if (!state || !interactive) {
            _level_view = false;
            _level_view_entity_selected = null;
            return;
        }
        if (!_level_view) {
            _level_view = true;
            // The selection is remembered before it is cleared, so leaving can restore it.
            _level_view_entity_selected = selected_entity;
            if (selected_entity) {
                booster_unselect();
                selected_entity.select(false);
                selected_entity = null;
            }
            mark_to_clear();
            foreach (var entity in level_entities) {
                if (!entity.alive) continue;
                entity.select(true);
                entity.tile.mark(false, 0, true);
            }
        } else {
            booster_unselect();
            if (selected_entity) {
                selected_entity.select(false);
            }
            selected_entity = null;
            if (_level_view_entity_selected && _level_view_entity_selected.alive) {
                tile_clicked_wrapper(_level_view_entity_selected.tile, 0, false, true);
            }
            _level_view = false;
            _level_view_entity_selected = null;
        }
    }

    public void MissionObjectives(CanvasGroup popup) {
        StartCoroutine(MissionObjectivesCoroutine(popup));
    }

    /// <summary>
    /// Fills the objectives popup from its RuleTemplate child: an optional kill-all row, then one
    /// row per rule with a preview texture. Each row's game_vals carry the target's tile
    /// coordinates or -1, -1, and b marks the kill-all row. It yields one frame per rule while the
    /// popup stays at alpha 0.
    /// </summary>
    IEnumerator MissionObjectivesCoroutine(CanvasGroup popup) {
        var player = players[current_player];
        if (player == null) yield break;
        app.ui.miniloader.Show("LOADING MISSION...");
        yield return 0;
        popup.alpha = 0f;
        popup.gameObject.SetActive(true);
        level_view(false);

        Transform template = null;
        List<GameObject> destroy = new List<GameObject>();
        foreach (Transform child in popup.transform.Find("container/Content/ViewPort/Content")) {
            if (child.name == "RuleTemplate") {
                template = child;
                continue;
            }

            destroy.Add(child.gameObject);
        }
        // Old rows are destroyed after the scan, so children are not removed while they are being
        // enumerated.
        destroy.ForEach(child => {
            DestroyImmediate(child);
        });

        // The template is shown while being cloned, so the copies start active, and hidden again
        // at the end.
        template.gameObject.SetActive(true);

        if (player.need_to_kill_all_enemies) {
            var instance = Instantiate(template.gameObject);
            instance.transform.SetParent(template.parent);
            instance.transform.localScale = template.localScale;
            instance.transform.Find("Text").GetComponent<Text>().text = "";
            instance.transform.Find("completed").gameObject.SetActive(false);
            instance.transform.Find("kill_all").gameObject.SetActive(true);
            var vals = instance.GetComponent<game_vals>();
            vals.x = -1;
            vals.y = -1;
            vals.b = true;
        }

        foreach (var rule in player.rules) {
            var instance = Instantiate(template.gameObject);
            instance.transform.SetParent(template.parent);
            instance.transform.localScale = template.localScale;
            instance.transform.Find("Text").GetComponent<Text>().text = rule.getRuleName();
            instance.transform.Find("completed").gameObject.SetActive(rule.is_completed());
            instance.transform.Find("kill_all").gameObject.SetActive(false);

            var vals = instance.GetComponent<game_vals>();
            vals.x = -1;
            vals.y = -1;
            vals.b = false;

            var entity = get_entity_by_map_id(rule.entity_map_id);
            if (entity) {
                Texture2D texture = app.screenshot.entity_hero_texture(entity, 256);
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
                instance.transform.Find("Preview").GetComponent<Image>().sprite = sprite;
                if (entity.alive && entity.tile) {
                    vals.x = entity.tile.tile_x;
                    vals.y = entity.tile.tile_y;
                }
            }

            if (rule.pickup) {
                Texture2D texture = app.screenshot.model_pickup_texture(rule.pickup, 256);
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f);
                instance.transform.Find("Preview").GetComponent<Image>().sprite = sprite;
                if (rule.pickup.alive && rule.pickup.tile) {
                    vals.x = rule.pickup.tile.tile_x;
                    vals.y = rule.pickup.tile.tile_y;
                }
            }

            yield return 0;
        }
        popup.alpha = 1f;
        template.gameObject.SetActive(false);
        app.ui.miniloader.HideFast();
    }

    /// <summary>
    /// A row with coordinates selects and focuses that tile; -1, -1 finds no tile, and for the
    /// kill-all row it opens level view.
    /// </summary>
    public void MissionObjectivesRuleClicked(game_vals vals) {
        booster_unselect();
        var tile = get_tile(vals.x, vals.y);
        if (tile) {
            tile_select(tile, 0);
            cam.Focus(tile.transform.position, 0.5f, false, false);
            tile.click_sound();
            StartCoroutine(update_unit_buttons());
        } else {
            if (vals.b) {
                level_view(true);
            }
        }
    }

    /// <summary>
    /// Bottom buttons are enabled only on an interactive turn of a local human with turns per
    /// round.
    /// </summary>
    void update_level_buttons() {
        bool state = false;
        game_player player = null;
        if (current_player >= 0) {
            player = players[current_player];
        }
        if (player != null) {
            if (interactive) {
                if (player.human && player.local) {
                    if (player.turns_per_round >= 1) {
                        state = true;
                    }
                }
            }
        }
        // The UI is touched only when the state changes.
        if (app.ui.level_bottom_buttons.interactable != state) {
            app.ui.level_bottom_buttons.interactable = state;
            app.ui.level_bottom_buttons.blocksRaycasts = state;
            app.ui.update_level_buttons(state);
        }
    }

    /// <summary>
    /// Selects the current player's next ready unit after the selected one, through the click path
    /// so its actions get marked.
    /// </summary>
    public void button_next_entity() {
        if (!interactive) return;
        booster_unselect();
        level_view(false);
        var player = players[current_player];
        if (!player.human) return;
        if (!player.local) return;
        if (player.turns_per_round < 1) return;
        var entity = player.get_next_ready_entity_after(selected_entity);
        if (entity) {
            if (selected_entity) {
                selected_entity.select(false);
            }
            selected_entity = null;
            tile_clicked_wrapper(entity.tile, 0, false, true);
        }
    }

    public void button_unit_info() {
        booster_unselect();
        if (selected_entity == null) {
            return;
        }
        app.ui.PopupEntityProfileShow(selected_entity);
    }

    /// <summary>
    /// Chat callback. The chat is logged as the unit's action, and log_entity_chat ends its turn.
    /// </summary>
    public void button_unit_chat_callback(string message) {
        if (selected_entity == null) return;
        if (string.IsNullOrEmpty(message)) return;
        var entity = selected_entity;
        booster_unselect();
        selected_entity.select(false);
        selected_entity = null;
        // selected_entity is already null here, so every tile is cleared.
        mark_to_clear(selected_entity);
        StartCoroutine(update_unit_buttons());
        play_entity_turn_chat(entity, message);
    }

    public void button_unit_chat() {
        if (selected_entity == null) {
            return;
        }
        booster_unselect();
        app.ui.chat.Show(button_unit_chat_callback);
    }

    /// <summary>
    /// Skip uses the same clearing steps as chat and then logs entity.skip.
    /// </summary>
    public void button_unit_skip() {
        if (selected_entity == null) {
            return;
        }
        var entity = selected_entity;
        booster_unselect();
        selected_entity.select(false);
        selected_entity = null;
        mark_to_clear(selected_entity);
        StartCoroutine(update_unit_buttons());
        play_entity_turn_skip(entity);
    }

    /// <summary>
    /// Reads selected_entity after a 0.05 s wait, so the panel follows the selection at that
    /// moment. Skip and chat show only when the unit may act now.
    /// </summary>
    IEnumerator update_unit_buttons() {
        yield return new WaitForSeconds(0.05f);
        if (selected_entity == null) {
            ui_display(unit_buttons, false);
            yield break;
        }
        ui_display(unit_buttons, true);
        unit_buttons.transform.localPosition = selected_entity.transform.localPosition;
        ui_display(unit_button_skip, false);
        ui_display(unit_button_chat, false);
        ui_display(unit_button_info, false);
        ui_display(unit_button_move, false);
        ui_display(unit_button_melee, false);
        ui_display(unit_button_bullet, false);
        ui_display(unit_button_missile, false);
        ui_display(unit_button_heal, false);
        bool can_act = true;
        if (selected_entity.turn_used_this_round) can_act = false;
        if (selected_entity.player != players[current_player]) can_act = false;
        if (can_act) {
            ui_display(unit_button_skip, true);
            if (level_enable_chat) {
                ui_display(unit_button_chat, true);
            }
        }
        // The weapon, move or info icon shows whatever the turn state; info is for units that can
        // neither fire nor move.
        if (selected_entity.has_weapon) {
            if (selected_entity.can_damage) {
                if (selected_entity.entity_weapon_type == "melee") {
                    ui_display(unit_button_melee, true);
                } else if (selected_entity.entity_weapon_type == "bullet") {
                    ui_display(unit_button_bullet, true);
                } else if (selected_entity.entity_weapon_type == "missile") {
                    ui_display(unit_button_missile, true);
                }
            } else if (selected_entity.can_heal) {
                ui_display(unit_button_heal, true);
            }
        } else if (selected_entity.can_move) {
            ui_display(unit_button_move, true);
        } else {
            ui_display(unit_button_info, true);
        }
    }

    /// <summary>
    /// Hidden groups also stop taking input and raycasts.
    /// </summary>
    void ui_display(CanvasGroup el, bool show) {
        el.alpha = show ? 1f : 0f;
        el.interactable = show;
        el.blocksRaycasts = show;
    }

    /// <summary>
    /// Exact-name match, first hit; null when none matches.
    /// </summary>
    public GameObject get_prefab_by_name(string name, GameObject[] objects) {
        foreach (var go in objects) {
            if (go.name != name) continue;
            return go;
        }
        return null;
    }

    /// <summary>
    /// Turns a JSON angle by half a turn: 90 becomes 270 and 200 becomes 20.
    /// </summary>
    int fix_angle(int angle) {
        if (angle >= 180) return angle - 180; else return angle + 180;
    }

    /// <summary>
    /// Places frame pieces every half unit around the grid: the top edge at z 0.5, the bottom at
    /// 0.5 - height, the left at x -0.5 and the right at width - 0.5. Width 4 gives 8 pieces per
    /// horizontal edge; the vertical loops use &lt;= and place 2 * height + 1.
    /// </summary>
    void draw_frame() {
        for (int i = 0; i < level_width * 2; i++) {
            GameObject tile_frame = (GameObject) Instantiate(prefab_tile_frame, Vector3.zero, Quaternion.identity);
            tile_frame.transform.localPosition = new Vector3(((float) i) * 0.5f - 0.25f, 0, 0.5f);
            tile_frame.transform.localEulerAngles = new Vector3(0, 270f, 0);
            tile_frame.transform.parent = container_frame;
        }

        for (int i = 0; i < level_width * 2; i++) {
            GameObject tile_frame = (GameObject) Instantiate(prefab_tile_frame, Vector3.zero, Quaternion.identity);
            tile_frame.transform.localPosition = new Vector3(((float) i) * 0.5f - 0.25f, 0, (float) -level_height + 0.5f);
            tile_frame.transform.localEulerAngles = new Vector3(0, 90f, 0);
            tile_frame.transform.parent = container_frame;
        }

        for (int i = 0; i <= level_height * 2; i++) {
            GameObject tile_frame = (GameObject) Instantiate(prefab_tile_frame, Vector3.zero, Quaternion.identity);
            tile_frame.transform.localPosition = new Vector3(-0.5f, 0, ((float) -i) * 0.5f + 0.5f);
            tile_frame.transform.localEulerAngles = new Vector3(0, 180f, 0);
            tile_frame.transform.parent = container_frame;
        }

        for (int i = 0; i <= level_height * 2; i++) {
            GameObject tile_frame = (GameObject) Instantiate(prefab_tile_frame, Vector3.zero, Quaternion.identity);
            tile_frame.transform.localPosition = new Vector3(level_width - 0.5f, 0, ((float) -i) * 0.5f + 0.5f);
            tile_frame.transform.localEulerAngles = new Vector3(0, 0, 0);
            tile_frame.transform.parent = container_frame;
        }
    }

    /// <summary>
    /// Blends neighbouring ground edges into each tile's texture. Tiles are visited in index order,
    /// so top and left neighbours come first. Each combination of five texture names is rendered
    /// once and shared between tiles. Tile (0, 0) is not stitched.
    /// </summary>
    void stitch_tiles() {
        var cache_textures_stiches = new Dictionary<string, Texture2D>();
        foreach (var tile in level_tiles) {
            if (tile.tile_x == 0 && tile.tile_y == 0) continue;
            game_tile tile_top = get_tile(tile.tile_x, tile.tile_y - 1);
            game_tile tile_left = get_tile(tile.tile_x - 1, tile.tile_y);
            game_tile tile_bottom = get_tile(tile.tile_x, tile.tile_y + 1);
            game_tile tile_right = get_tile(tile.tile_x + 1, tile.tile_y);
            string tile_ground = tile.ground.GetTextureName();
            // Top and left neighbours contribute their texture unless they already overlap this
            // tile.
            string pos_top = tile_top != null && !tile_top.ground.overlap_bottom ? tile_top.ground.GetTextureName() : tile_ground;
            string pos_left = tile_left != null && !tile_left.ground.overlap_right ? tile_left.ground.GetTextureName() : tile_ground;
            bool overlap_bottom = false;
            if (tile_bottom) {
                // A bottom or right neighbour overlaps only when the left or top tile does not
                // already overlap, and only with strictly higher overlap_priority.
                if (tile_left == null || (tile_left != null && !tile_left.ground.overlap_right)) {
                    overlap_bottom = true;
                }
                if (tile.ground.overlap_priority >= tile_bottom.ground.overlap_priority) {
                    overlap_bottom = false;
                }
            }
            string pos_bottom = overlap_bottom ? tile_bottom.ground.GetTextureName() : tile_ground;
            bool overlap_right = false;
            if (tile_right) {
                if (tile_top == null || (tile_top != null && !tile_top.ground.overlap_bottom)) {
                    overlap_right = true;
                }
                if (tile.ground.overlap_priority >= tile_right.ground.overlap_priority) {
                    overlap_right = false;
                }
            }
            string pos_right = overlap_right ? tile_right.ground.GetTextureName() : tile_ground;
            // A tile with no differing side keeps its plain texture.
            if (tile_ground == pos_top && tile_ground == pos_left && tile_ground == pos_bottom && tile_ground == pos_right) continue;
            // The key is built from the tile's own texture and the four resulting side textures.
            string cache_stich_key = tile_ground + "_" + pos_top + "_" + pos_left + "_" + pos_bottom + "_" + pos_right;
            if (!cache_textures_stiches.ContainsKey(cache_stich_key)) {
                var ordered = new List<System.Collections.Hashtable>();
                if (tile_ground != pos_top) {
                    ordered.Add(new System.Collections.Hashtable() {
                        {"priority", tile_top.ground.overlap_priority},
                        {"tile", tile_top},
                        {"angle", 0f}
                    });
                }
                if (tile_ground != pos_left) {
                    ordered.Add(new System.Collections.Hashtable() {
                        {"priority", tile_left.ground.overlap_priority},
                        {"tile", tile_left},
                        {"angle", 90f}
                    });
                }
                if (tile_ground != pos_bottom) {
                    ordered.Add(new System.Collections.Hashtable() {
                        {"priority", tile_bottom.ground.overlap_priority},
                        {"tile", tile_bottom},
                        {"angle", 180f}
                    });
                }
                if (tile_ground != pos_right) {
                    ordered.Add(new System.Collections.Hashtable() {
                        {"priority", tile_right.ground.overlap_priority},
                        {"tile", tile_right},
                        {"angle", 270f}
                    });
                }
                // Ascending priority, so the highest-priority overlap is drawn last and ends on
                // top.
                ordered.Sort(delegate(System.Collections.Hashtable p1, System.Collections.Hashtable p2) { return ((int) p1["priority"]).CompareTo(((int) p2["priority"])); });
                var tex_tile = tile.ground.texTexture;
                Texture2D tex_new = new Texture2D(tex_tile.width, tex_tile.height, TextureFormat.ARGB32, false);
                // The active render texture is saved, replaced for ReadPixels, and restored
                // afterwards, and the temporary one is released.
                var rt_active = RenderTexture.active;
                RenderTexture rt_temp = RenderTexture.GetTemporary(tex_tile.width, tex_tile.height, 0, RenderTextureFormat.ARGB32);
                stitch_mat.SetFloat("_RotationDegrees", 0f);
                Graphics.Blit(tex_tile, rt_temp, stitch_mat);
                foreach (var o in ordered) {
                    var opp_tile = (game_tile) o["tile"];
                    var angle = Mathf.Deg2Rad * (float) o["angle"];
                    stitch_mat.SetFloat("_RotationDegrees", angle);
                    Graphics.Blit(opp_tile.ground.texOverlap, rt_temp, stitch_mat);
                }
                RenderTexture.active = rt_temp;
                tex_new.ReadPixels(new Rect(0, 0, rt_temp.width, rt_temp.height), 0, 0);
                tex_new.Apply();
                // Cached for this call only; a new dictionary is made on each stitch.
                cache_textures_stiches.Add(cache_stich_key, tex_new);
                RenderTexture.ReleaseTemporary(rt_temp);
                RenderTexture.active = rt_active;
            }
            // Recorded on the tile, so the tiles below and to the right do not also draw back into
            // it.
            if (tile_ground != pos_bottom) {
                tile.ground.overlap_bottom = true;
            }
            if (tile_ground != pos_right) {
                tile.ground.overlap_right = true;
            }
            tile.ground.SetTexture(cache_textures_stiches[cache_stich_key]);
        }
    }

    /// <summary>
    /// First loading phase, run as a coroutine: reads level settings, applies the story difficulty
    /// checks, creates and stitches tiles, then places pickups, units and props, the story, rules
    /// and behaviours. It reads meta_level_type and meta_level_number, so set_meta has to run
    /// first; LevelReady follows.
    /// </summary>
    public IEnumerator load_level_from_json(JSONObject json) {
        yield return 0;
        app.ui.loader.trace("...");
        level_entities = new List<game_entity>();
        level_pickups = new List<game_pickup>();

        app.ui.loader.trace("Parse");

        if (json.ContainsKey("id")) level_id = (int) json.GetNumber("id");
        if (json.ContainsKey("code")) level_code = json.GetString("code") + "";
        if (json.ContainsKey("width")) level_width = (int) json.GetNumber("width");
        if (json.ContainsKey("height")) level_height = (int) json.GetNumber("height");

        if (json.ContainsKey("level_rounds_limit")) level_rounds_limit = (int) json.GetNumber("level_rounds_limit");
        if (json.ContainsKey("level_turns_per_round")) level_turns_per_round = (int) json.GetNumber("level_turns_per_round");
        if (json.ContainsKey("level_civilian_safe_rounds")) level_civilian_safe_rounds = (int) json.GetNumber("level_civilian_safe_rounds");
        if (json.ContainsKey("level_rounds_order")) level_rounds_order = json.GetString("level_rounds_order");

        if (json.ContainsKey("level_seconds_per_level")) level_seconds_per_level = (int) json.GetNumber("level_seconds_per_level");
        if (json.ContainsKey("level_seconds_per_round")) level_seconds_per_round = (int) json.GetNumber("level_seconds_per_round");
        if (json.ContainsKey("level_seconds_per_turn")) level_seconds_per_turn = (int) json.GetNumber("level_seconds_per_turn");

        if (json.ContainsKey("level_strip_loot")) level_strip_loot = (int) json.GetNumber("level_strip_loot");
        if (json.ContainsKey("level_enable_chat")) level_enable_chat = (int) json.GetNumber("level_enable_chat") == 1 ? true : false;
        if (json.ContainsKey("level_civilians_side")) level_civilians_side = helper.json_int(json, "level_civilians_side");

        // Percentages in JSON: 25 becomes 0.25.
        if (json.ContainsKey("level_ai_boosters_pre")) level_ai_boosters_pre = helper.json_int(json, "level_ai_boosters_pre") / 100f;

        if (json.ContainsKey("level_difficulty_health")) level_difficulty_health = helper.json_int(json, "level_difficulty_health") / 100f;
        if (json.ContainsKey("level_difficulty_force")) level_difficulty_force = helper.json_int(json, "level_difficulty_force") / 100f;
        if (json.ContainsKey("level_difficulty_rate")) level_difficulty_rate = helper.json_int(json, "level_difficulty_rate");
        if (json.ContainsKey("level_difficulty_time")) level_difficulty_time = helper.json_int(json, "level_difficulty_time");

        // Time check for the current story level. A positive level_difficulty_time T applies when
        // the total seconds are below T, a negative one when they reach |T|. Example: T = -300 and
        // 420 seconds applies it.
        if (!level_difficulty_apply && meta_level_type == "story") {
            if (vars.campaign_level(-1) == meta_level_number) {
                int total_seconds = vars.difficulty_pass(false);
                if (Mathf.Abs(level_difficulty_time) > 0) {
                    if (level_difficulty_time > 0 && total_seconds < level_difficulty_time) {
                        level_difficulty_apply = true;
                    }
                    if (level_difficulty_time < 0 && total_seconds >= level_difficulty_time * -1) {
                        level_difficulty_apply = true;
                    }
                }
                Debug.Log($"difficulty pass: {total_seconds}/{level_difficulty_time} ({level_difficulty_apply})");
            }
        }

        // Attempt check, used only if the time check did not apply. A positive rate R applies
        // while attempts are below R and otherwise resets the count; a negative rate applies once
        // attempts reach |R| and resets the count. Example: R = 3 and 1 attempt applies it.
        if (!level_difficulty_apply && meta_level_type == "story") {
            if (vars.campaign_level(-1) == meta_level_number) {
                var attempts = vars.difficulty_count(-1);
                if (Mathf.Abs(level_difficulty_rate) > 0) {
                    if (level_difficulty_rate > 0) {
                        if (attempts < level_difficulty_rate) {
                            level_difficulty_apply = true;
                        } else {
                            vars.difficulty_count(0);
                        }
                    }
                    if (level_difficulty_rate < 0 && attempts >= level_difficulty_rate * -1) {
                        level_difficulty_apply = true;
                        vars.difficulty_count(0);
                    }
                }
                Debug.Log($"difficulty rate: {attempts}/{level_difficulty_rate} ({level_difficulty_apply})");
            }
        }

        if (json.ContainsKey("level_win_product")) {
            level_win_product = json.GetObject("level_win_product");
        }

        // The click collider spans the grid, centred under the tiles and just below their surface.
        level_collider.localScale = new Vector3(level_width, 1, level_height);
        level_collider.localPosition = new Vector3((float) level_width * 0.5f - 0.5f, -0.51f, -(float) level_height * 0.5f + 0.5f);

        draw_frame();
        app.ui.loader.trace("Draw Frame");

        // Slots without a JSON tile stay null.
        level_tiles = new game_tile[level_width * level_height];
        JSONArray tiles = json.GetArray("tiles");

        float timing_break = 0.1f;
        float timing = Time.realtimeSinceStartup + timing_break;

        // The first pass creates tiles only. Out-of-range coordinates are ignored, and for
        // repeated coordinates the first JSON entry wins.
        for (int i = 0; i < tiles.Length; i++) {

            JSONObject json_tile = tiles[i].Obj;
            int tile_x = 0;
            int tile_y = 0;
            string tile_ground = "";
            int tile_rescue = 0;

            if (json_tile.ContainsKey("x")) tile_x = (int) json_tile.GetNumber("x");
            if (json_tile.ContainsKey("y")) tile_y = (int) json_tile.GetNumber("y");

            int current_idx = get_idx(tile_x, tile_y);
            if (current_idx >= 0 && !level_tiles[current_idx]) {
                if (json_tile.ContainsKey("ground")) tile_ground = json_tile.GetString("ground") + "";
                if (json_tile.ContainsKey("rescue")) tile_rescue = (int) json_tile.GetNumber("rescue");
                var GO = (GameObject) Instantiate(prefab_tile, Vector3.zero, Quaternion.identity);
                var tile = GO.GetComponent<game_tile>();
                // The seed is idx + 1000 * level_id, distinct per tile within a level.
                tile.SetTile(tile_x, tile_y, get_prefab_by_name(tile_ground, prefab_ground), container_ground, get_idx(tile_x, tile_y) + 1000 * level_id);
                tile.SetRescue(tile_rescue);
                level_tiles[get_idx(tile_x, tile_y)] = tile;
            }
        }

        app.ui.loader.trace("Draw Tiles");
        // Stitching needs every tile, so it reads neighbours only after the first pass.
        this.stitch_tiles();
        app.ui.loader.trace("Stitch Tiles");

        // The second pass places content on the tiles created above, yielding to the next frame
        // whenever 0.1 s of work has passed.
        for (int i = 0; i < tiles.Length; i++) {

            if (Time.realtimeSinceStartup > timing) {
                yield return new WaitForEndOfFrame();
                timing = Time.realtimeSinceStartup + timing_break;
            }

            int tile_angle = 0;
            string tile_unit = "";
            string tile_model = "";

            int tile_x = 0;
            int tile_y = 0;
            JSONObject json_tile = tiles[i].Obj;

            if (json_tile.ContainsKey("x")) tile_x = (int) json_tile.GetNumber("x");
            if (json_tile.ContainsKey("y")) tile_y = (int) json_tile.GetNumber("y");

            int current_idx = get_idx(tile_x, tile_y);
            if (current_idx >= 0 && level_tiles[current_idx]) {
                if (json_tile.ContainsKey("angle")) tile_angle = (int) json_tile.GetNumber("angle");
                if (json_tile.ContainsKey("unit")) tile_unit = json_tile.GetString("unit") + "";
                if (json_tile.ContainsKey("model")) tile_model = json_tile.GetString("model") + "";
                tile_angle = fix_angle(tile_angle);
                bool load_entity = false;
                bool load_pickup = false;
                // Player, Civilian and Enemy become units and PickupItem a pickup; any other name
                // is tried as a prop prefab.
                if (tile_unit == "Player" || tile_unit == "Civilian" || tile_unit == "Enemy") load_entity = true;
                else if (tile_unit == "PickupItem") load_pickup = true;
                if (load_pickup) {
                    this.load_pickup(tile_unit, tile_model, tile_x, tile_y, tile_angle, json_tile);
                } else if (load_entity) {
                    this.load_entity(tile_unit, tile_model, tile_x, tile_y, tile_angle, json_tile);
                } else {
                    this.load_prop(tile_unit, tile_model, tile_x, tile_y, tile_angle, json_tile);
                }
            }
        }

        // Centres the grid: tile (0, 0) lands at (0.5 - width / 2, 0, height / 2 - 0.5), the same
        // formula tile_to_world uses.
        transform.position = new Vector3(-(float) level_width * 0.5f + 0.5f, 0f, (float) level_height * 0.5f - 0.5f);
        app.ui.loader.trace("Centered");

        // Story and rules are read after placement, because they find units and pickups by tile.
        if (json.ContainsKey("story")) {
            load_story(json.GetArray("story"));
            app.ui.loader.trace("Load Story");
        }

        if (json.ContainsKey("rules")) {
            load_rules(json.GetArray("rules"));
            app.ui.loader.trace("Load Rules");
        }

        // Boosters are kept for LevelReady, which applies them to the UI and to players.
        if (json.ContainsKey("boosters")) {
            json_boosters = json.GetObject("boosters");
        } else {
            json_boosters = null;
        }
        app.ui.loader.trace("Load Boosters");

        // Behaviours resolve last, once every unit and pickup they may point at exists.
        foreach (var entity in level_entities) {
            load_entity_behavior(entity);
        }
        app.ui.loader.trace("Load entites behavior");
    }

    /// <summary>
    /// Hides every booster button, then shows the ones the level lists with a count of 1 or more
    /// and sets that count as the use limit.
    /// </summary>
    void load_boosters(JSONObject json_boosters) {
        boosters = app.ui.boosters;
        foreach (var booster in boosters) {
            booster.gameObject.SetActive(false);
        }
        if (json_boosters == null) return;

        var props = json_boosters.GetEnumerator();
        while (props.MoveNext()) {
            var name = props.Current.Key;
            var num = (int) props.Current.Value.Number;
            if (num < 1) continue;
            foreach (var booster in boosters) {
                if (booster.booster_name != name) continue;
                booster.gameObject.SetActive(true);
                booster.booster_use_limit = num;
                booster.update_counter();
            }
        }
    }

    /// <summary>
    /// Turns JSON rules into hashtables. Kill, protect and rescue point at the map id of the unit
    /// on the given tile, take at the pickup there; a rule whose tile holds nothing is dropped.
    /// </summary>
    void load_rules(JSONArray json_rules) {
        for (int i = 0; i < json_rules.Length; i++) {
            JSONObject json_rule = json_rules[i].Obj;
            if (!json_rule.ContainsKey("action")) continue;
            var rule = new System.Collections.Hashtable();
            switch (json_rule.GetString("action")) {
                case "kill": {
                    game_entity entity = null;
                    int x = (int) json_rule.GetNumber("x");
                    int y = (int) json_rule.GetNumber("y");
                    int team = (int) json_rule.GetNumber("team");
                    var tile = get_tile(x, y);
                    if (tile) entity = tile.tile_entity;
                    if (!entity) continue;
                    rule.Add("action", "kill");
                    rule.Add("entity_map_id", entity.map_id);
                    rule.Add("team", team);
                    break;
                }
                case "protect": {
                    game_entity entity = null;
                    int x = (int) json_rule.GetNumber("x");
                    int y = (int) json_rule.GetNumber("y");
                    int team = (int) json_rule.GetNumber("team");
                    var tile = get_tile(x, y);
                    if (tile) entity = tile.tile_entity;
                    if (!entity) continue;
                    rule.Add("action", "protect");
                    rule.Add("entity_map_id", entity.map_id);
                    rule.Add("team", team);
                    break;
                }
                    
                case "rescue": {
                    game_entity entity = null;
                    int x = (int) json_rule.GetNumber("x");
                    int y = (int) json_rule.GetNumber("y");
                    int team = (int) json_rule.GetNumber("team");
                    var tile = get_tile(x, y);
                    if (tile) entity = tile.tile_entity;
                    if (!entity) continue;
                    rule.Add("action", "rescue");
                    rule.Add("entity_map_id", entity.map_id);
                    rule.Add("team", team);
                    break;
                }

                    
                case "take": {
                    game_pickup pickup = null;
                    int x = (int) json_rule.GetNumber("x");
                    int y = (int) json_rule.GetNumber("y");
                    int team = (int) json_rule.GetNumber("team");
                    var tile = get_tile(x, y);
                    if (tile) pickup = tile.tile_pickup;
                    if (!pickup) continue;
                    rule.Add("action", "take");
                    rule.Add("pickup", pickup);
                    rule.Add("team", team);
                    break;
                }
            }
            level_rules.Add(rule);

        }
    }

    /// <summary>
    /// Resolves each story step at load time. Units become map ids and tiles become tile objects or
    /// null, and NextStoryAction skips steps whose targets cannot be found.
    /// </summary>
    void load_story(JSONArray json_story) {
        for (int i = 0; i < json_story.Length; i++) {
            JSONObject json_action = json_story[i].Obj;
            if (!json_action.ContainsKey("action")) continue;
            var action = new System.Collections.Hashtable();
            switch (json_action.GetString("action")) {
                case "move":
                    game_entity aentity = null;
                    int ax = (int) json_action.GetNumber("x");
                    int ay = (int) json_action.GetNumber("y");
                    var atile = get_tile(ax, ay);
                    if (atile) aentity = atile.tile_entity;

                    ax = (int) json_action.GetNumber("x2");
                    ay = (int) json_action.GetNumber("y2");
                    var atile2 = get_tile(ax, ay);
                    action.Add("action", "move");
                    // No unit on the source tile gives -1, which get_entity_by_map_id never
                    // matches, since map ids are tile indexes or larger.
                    action.Add("entity", (aentity == null ? -1 : aentity.map_id));
                    action.Add("tile", atile2);
                    break;
                case "weapon":
                    game_entity aentity3 = null;
                    int ax3 = (int) json_action.GetNumber("x");
                    int ay3 = (int) json_action.GetNumber("y");
                    var atile3 = get_tile(ax3, ay3);
                    if (atile3) aentity3 = atile3.tile_entity;

                    game_entity aentity4 = null;
                    ax3 = (int) json_action.GetNumber("x2");
                    ay3 = (int) json_action.GetNumber("y2");
                    var atile4 = get_tile(ax3, ay3);
                    if (atile4) aentity4 = atile4.tile_entity;
                    action.Add("action", "weapon");
                    action.Add("entity", (aentity3 == null ? -1 : aentity3.map_id));
                    action.Add("target", (aentity4 == null ? -1 : aentity4.map_id));
                    break;
                case "look":
                    game_entity aentity5 = null;
                    int ax5 = (int) json_action.GetNumber("x");
                    int ay5 = (int) json_action.GetNumber("y");
                    var atile5 = get_tile(ax5, ay5);
                    if (atile5) aentity5 = atile5.tile_entity;

                    ax5 = (int) json_action.GetNumber("x2");
                    ay5 = (int) json_action.GetNumber("y2");
                    var atile6 = get_tile(ax5, ay5);
                    action.Add("action", "look");
                    action.Add("entity", (aentity5 == null ? -1 : aentity5.map_id));
                    action.Add("tile", atile6);
                    break;
                case "hit":
                    game_entity aentity7 = null;
                    int ax7 = (int) json_action.GetNumber("x");
                    int ay7 = (int) json_action.GetNumber("y");
                    var atile7 = get_tile(ax7, ay7);
                    if (atile7) aentity7 = atile7.tile_entity;
                    action.Add("action", "hit");
                    action.Add("entity", (aentity7 == null ? -1 : aentity7.map_id));
                    break;
                case "heal":
                    game_entity aentity8 = null;
                    int ax8 = (int) json_action.GetNumber("x");
                    int ay8 = (int) json_action.GetNumber("y");
                    var atile8 = get_tile(ax8, ay8);
                    if (atile8) aentity8 = atile8.tile_entity;
                    action.Add("action", "heal");
                    action.Add("entity", (aentity8 == null ? -1 : aentity8.map_id));
                    break;
                case "kill":
                    game_entity aentity9 = null;
                    int ax9 = (int) json_action.GetNumber("x");
                    int ay9 = (int) json_action.GetNumber("y");
                    var atile9 = get_tile(ax9, ay9);
                    if (atile9) aentity9 = atile9.tile_entity;
                    action.Add("action", "kill");
                    action.Add("entity", (aentity9 == null ? -1 : aentity9.map_id));
                    break;
                case "speak":
                    game_entity aentity10 = null;
                    int ax10 = (int) json_action.GetNumber("x");
                    int ay10 = (int) json_action.GetNumber("y");
                    var atile10 = get_tile(ax10, ay10);
                    if (atile10) aentity10 = atile10.tile_entity;
                    action.Add("action", "speak");
                    action.Add("entity", (aentity10 == null ? -1 : aentity10.map_id));
                    action.Add("text", json_action.GetString("text") + "");
                    break;
                case "focus":
                    int ax11 = (int) json_action.GetNumber("x");
                    int ay11 = (int) json_action.GetNumber("y");
                    var atile11 = get_tile(ax11, ay11);
                    action.Add("action", "focus");
                    action.Add("tile", atile11);
                    break;
                case "fade":
                    game_entity aentity12 = null;
                    int ax12 = (int) json_action.GetNumber("x");
                    int ay12 = (int) json_action.GetNumber("y");
                    var atile12 = get_tile(ax12, ay12);
                    if (atile12) aentity12 = atile12.tile_entity;
                    action.Add("action", "fade");
                    action.Add("entity", (aentity12 == null ? -1 : aentity12.map_id));
                    break;
                case "elevate":
                    game_entity aentity13 = null;
                    int ax13 = (int) json_action.GetNumber("x");
                    int ay13 = (int) json_action.GetNumber("y");
                    var atile13 = get_tile(ax13, ay13);
                    if (atile13) aentity13 = atile13.tile_entity;
                    action.Add("action", "elevate");
                    action.Add("entity", (aentity13 == null ? -1 : aentity13.map_id));
                    break;
            }

            story_actions.Add(action);

        }
    }

    /// <summary>
    /// Needs a pickup_model naming a pickup prefab; otherwise nothing is placed. The pickup's map
    /// id is its tile index and its seed follows the tile seed rule.
    /// </summary>
    void load_pickup(string tile_unit, string tile_model, int tile_x, int tile_y, int tile_angle, JSONObject json_tile) {

        string pickup = "";

        if (json_tile.ContainsKey("pickup_model")) pickup = json_tile.GetString("pickup_model") + "";
        if (string.IsNullOrEmpty(pickup)) return;

        var prefab_entity = get_prefab_by_name(pickup, prefab_pickups);
        if (prefab_entity == null) return;

        var go = (GameObject) Instantiate(prefab_entity, Vector3.zero, Quaternion.identity);
        go.transform.localPosition = new Vector3(tile_x, 0, -tile_y);
        go.transform.localEulerAngles = new Vector3(0f, tile_angle, 0f);
        go.transform.parent = container_pickup;

        var pickup_instance = go.GetComponent<game_pickup>();
        pickup_instance.map_id = get_idx(tile_x, tile_y);

        pickup_instance.tile = get_tile(tile_x, tile_y);
        pickup_instance.seed = get_idx(tile_x, tile_y) + 1000 * level_id;

        if (json_tile.ContainsKey("pickup_id")) {
            pickup_instance.pickup_id = (int) json_tile.GetNumber("pickup_id");
        }
        if (json_tile.ContainsKey("pickup_mode")) {
            pickup_instance.pickup_mode = json_tile.GetString("pickup_mode");
        }
        if (json_tile.ContainsKey("pickup_force_min")) {
            pickup_instance.pickup_force_min = (int) json_tile.GetNumber("pickup_force_min");
        }
        if (json_tile.ContainsKey("pickup_force_max")) {
            pickup_instance.pickup_force_max = (int) json_tile.GetNumber("pickup_force_max");
        }
        if (json_tile.ContainsKey("pickup_explode_radius")) {
            pickup_instance.pickup_explode_radius = (int) json_tile.GetNumber("pickup_explode_radius");
        }
        if (json_tile.ContainsKey("pickup_value_product")) {
            pickup_instance.pickup_value_product = json_tile.GetObject("pickup_value_product");
        }

        level_pickups.Add(pickup_instance);
        level_tiles[get_idx(tile_x, tile_y)].tile_pickup = pickup_instance;
        go.SetActive(true);
    }

    /// <summary>
    /// Props are found by the unit name. The tile keeps them as tile_unit, which path and range
    /// searches read for block_move and block_bullet.
    /// </summary>
    void load_prop(string tile_unit, string tile_model, int tile_x, int tile_y, int tile_angle, JSONObject json_tile) {

        var prefab_entity = get_prefab_by_name(tile_unit, prefab_props);
        if (prefab_entity == null) return;

        var go = (GameObject) Instantiate(prefab_entity, Vector3.zero, Quaternion.identity);
        go.transform.localPosition = new Vector3(tile_x, 0, -tile_y);
        go.transform.localEulerAngles = new Vector3(0f, tile_angle, 0f);
        go.transform.parent = container_props;

        int tile_idx = get_idx(tile_x, tile_y);
        var unit_instance = go.GetComponent<game_unit>();
        unit_instance.seed = tile_idx + 1000 * level_id;
        level_tiles[tile_idx].tile_unit = unit_instance;
    }

    /// <summary>
    /// Creates a unit from a tile entry. Hero tiles take model and stats from the team's hero
    /// instead of the tile. Enemy units, and civilians unless level_civilians_side is 1, are scaled
    /// when difficulty applies; flags such as can_move and can_damage are derived last.
    /// </summary>
    void load_entity(string tile_unit, string tile_model, int tile_x, int tile_y, int tile_angle, JSONObject json_tile) {

        int tile_unit_team = 0;

        if (tile_unit == "Player") tile_unit_team = 1;
        if (tile_unit == "Civilian") tile_unit_team = 0;
        if (tile_unit == "Enemy") tile_unit_team = -1;

        //load hero
        bool entity_hero = false;
        if (json_tile.ContainsKey("entity_hero")) {
            entity_hero = (int) json_tile.GetNumber("entity_hero") == 1;
        }
        // A hero tile reads its model and stats from this table; other tiles use an empty one.
        System.Collections.Hashtable team_hero = entity_hero ? get_team_hero(tile_unit_team) : new System.Collections.Hashtable();
        if (entity_hero) {
            tile_model = (string) team_hero["model"];
        }

        if (string.IsNullOrEmpty(tile_model)) return;
        // The model string is split at its first underscore: "A_b_c" loads prefab "A" with props
        // "b_c".
        string[] parts = tile_model.Split(new string[] { "_" }, System.StringSplitOptions.None);
        if (parts.Length < 1) return;
        string prefab_entity_name = parts[0];
        var prefab_entity = get_prefab_by_name(prefab_entity_name, prefab_entities);
        if (prefab_entity == null) return;
        string tile_model_props = "";
        if (parts.Length > 1) {
            string[] parts2 = new string[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++) {
                parts2[i - 1] = parts[i];
            }
            tile_model_props = string.Join("_", parts2);
        }

        var go = (GameObject) Instantiate(prefab_entity, Vector3.zero, Quaternion.identity);
        go.transform.localPosition = new Vector3(tile_x, 0, -tile_y);
        go.transform.localEulerAngles = new Vector3(0f, tile_angle, 0f);
        go.transform.parent = container_entities;

        var entity_instance = go.GetComponent<game_entity>();
        entity_instance.SetProps(tile_model_props);
        // tile and prev_tile both start at the placement tile.
        entity_instance.tile = entity_instance.prev_tile = get_tile(tile_x, tile_y);

        if (entity_hero) {
            if (team_hero.ContainsKey("entity_health")) {
                entity_instance.entity_health = System.Convert.ToInt32(team_hero["entity_health"]);
            }
            if (team_hero.ContainsKey("entity_health_full")) {
                entity_instance.entity_health_full = System.Convert.ToInt32(team_hero["entity_health_full"]);
            }
            if (team_hero.ContainsKey("entity_move_range")) {
                entity_instance.entity_move_range = System.Convert.ToInt32(team_hero["entity_move_range"]);
            }
            if (team_hero.ContainsKey("entity_weapon_type")) {
                entity_instance.entity_weapon_type = (string) team_hero["entity_weapon_type"];
            }
            if (team_hero.ContainsKey("entity_weapon_mode")) {
                entity_instance.entity_weapon_mode = (string) team_hero["entity_weapon_mode"];
            }
            if (team_hero.ContainsKey("entity_weapon_range_min")) {
                entity_instance.entity_weapon_range_min = System.Convert.ToInt32(team_hero["entity_weapon_range_min"]);
            }
            if (team_hero.ContainsKey("entity_weapon_range_max")) {
                entity_instance.entity_weapon_range_max = System.Convert.ToInt32(team_hero["entity_weapon_range_max"]);
            }
            if (team_hero.ContainsKey("entity_weapon_force_min")) {
                entity_instance.entity_weapon_force_min = System.Convert.ToInt32(team_hero["entity_weapon_force_min"]);
            }
            if (team_hero.ContainsKey("entity_weapon_force_max")) {
                entity_instance.entity_weapon_force_max = System.Convert.ToInt32(team_hero["entity_weapon_force_max"]);
            }
            if (team_hero.ContainsKey("entity_weapon_explode_radius")) {
                entity_instance.entity_weapon_explode_radius = System.Convert.ToInt32(team_hero["entity_weapon_explode_radius"]);
            }
            if (team_hero.ContainsKey("entity_move_range_with_weapon")) {
                entity_instance.entity_move_range_with_weapon = System.Convert.ToInt32(team_hero["entity_move_range_with_weapon"]);
            }
        } else {
            if (json_tile.ContainsKey("entity_id")) {
                entity_instance.entity_id = (int) json_tile.GetNumber("entity_id");
            }
            if (json_tile.ContainsKey("entity_value_product")) {
                entity_instance.entity_value_product = json_tile.GetObject("entity_value_product");
            }
            if (json_tile.ContainsKey("entity_health")) {
                entity_instance.entity_health = (int) json_tile.GetNumber("entity_health");
            }
            if (json_tile.ContainsKey("entity_health_full")) {
                entity_instance.entity_health_full = (int) json_tile.GetNumber("entity_health_full");
            }
            if (json_tile.ContainsKey("entity_move_range")) {
                entity_instance.entity_move_range = (int) json_tile.GetNumber("entity_move_range");
            }
            if (json_tile.ContainsKey("entity_weapon_type")) {
                entity_instance.entity_weapon_type = json_tile.GetString("entity_weapon_type");
            }
            if (json_tile.ContainsKey("entity_weapon_mode")) {
                entity_instance.entity_weapon_mode = json_tile.GetString("entity_weapon_mode");
            }
            if (json_tile.ContainsKey("entity_weapon_range_min")) {
                entity_instance.entity_weapon_range_min = (int) json_tile.GetNumber("entity_weapon_range_min");
            }
            if (json_tile.ContainsKey("entity_weapon_range_max")) {
                entity_instance.entity_weapon_range_max = (int) json_tile.GetNumber("entity_weapon_range_max");
            }
            if (json_tile.ContainsKey("entity_weapon_force_min")) {
                entity_instance.entity_weapon_force_min = (int) json_tile.GetNumber("entity_weapon_force_min");
            }
            if (json_tile.ContainsKey("entity_weapon_force_max")) {
                entity_instance.entity_weapon_force_max = (int) json_tile.GetNumber("entity_weapon_force_max");
            }
            if (json_tile.ContainsKey("entity_weapon_explode_radius")) {
                entity_instance.entity_weapon_explode_radius = (int) json_tile.GetNumber("entity_weapon_explode_radius");
            }
            if (json_tile.ContainsKey("entity_move_range_with_weapon")) {
                entity_instance.entity_move_range_with_weapon = (int) json_tile.GetNumber("entity_move_range_with_weapon");
            }
        }

        bool try_level_difficulty_apply = false;
        if (tile_unit_team == -1) {
            try_level_difficulty_apply = true;
        }
        // Civilians are scaled unless they side with team 1.
        if (tile_unit_team == 0 && level_civilians_side != 1) {
            try_level_difficulty_apply = true;
        }
        if (level_difficulty_apply & try_level_difficulty_apply) {
            // Scaling rounds up: health 10 with factor 0.25 becomes 13. Health and force stay at
            // least 1, full health never ends below health, and minimum force never above maximum.
            entity_instance.entity_health = Mathf.CeilToInt(entity_instance.entity_health + (entity_instance.entity_health * level_difficulty_health));
            entity_instance.entity_health_full = Mathf.CeilToInt(entity_instance.entity_health_full + (entity_instance.entity_health_full * level_difficulty_health));
            if (entity_instance.entity_health < 1) entity_instance.entity_health = 1;
            if (entity_instance.entity_health_full < 1) entity_instance.entity_health_full = 1;
            if (entity_instance.entity_health > entity_instance.entity_health_full) entity_instance.entity_health_full = entity_instance.entity_health;
            entity_instance.entity_weapon_force_max = Mathf.CeilToInt(entity_instance.entity_weapon_force_max + (entity_instance.entity_weapon_force_max * level_difficulty_force));
            entity_instance.entity_weapon_force_min = Mathf.CeilToInt(entity_instance.entity_weapon_force_min + (entity_instance.entity_weapon_force_min * level_difficulty_force));
            if (entity_instance.entity_weapon_force_max < 1) entity_instance.entity_weapon_force_max = 1;
            if (entity_instance.entity_weapon_force_min < 1) entity_instance.entity_weapon_force_min = 1;
            if (entity_instance.entity_weapon_force_min > entity_instance.entity_weapon_force_max) entity_instance.entity_weapon_force_min = entity_instance.entity_weapon_force_max;
        }

        if (json_tile.ContainsKey("entity_behavior_type")) {
            entity_instance.entity_behavior_type = json_tile.GetString("entity_behavior_type");
        }
        if (json_tile.ContainsKey("entity_behavior_x")) {
            entity_instance.entity_behavior_x = (int) json_tile.GetNumber("entity_behavior_x");
        }
        if (json_tile.ContainsKey("entity_behavior_y")) {
            entity_instance.entity_behavior_y = (int) json_tile.GetNumber("entity_behavior_y");
        }
        if (json_tile.ContainsKey("entity_behavior_radius")) {
            entity_instance.entity_behavior_radius = (int) json_tile.GetNumber("entity_behavior_radius");
        }

        // A unit's map id is its starting tile index, which rules and the story use to find it.
        entity_instance.map_id = get_idx(tile_x, tile_y);
        entity_instance.hero = entity_hero;
        entity_instance.team = tile_unit_team;
        entity_instance.can_move = entity_instance.entity_move_range > 0;
        entity_instance.has_weapon = entity_instance.entity_weapon_type == "none" ? false : true;
        // A unit damages only with a weapon in damage mode and a positive maximum force; healing
        // needs the same with heal mode.
        entity_instance.can_damage = entity_instance.has_weapon && entity_instance.entity_weapon_mode == "damage" && entity_instance.entity_weapon_force_max > 0;
        entity_instance.can_heal = entity_instance.has_weapon && entity_instance.entity_weapon_mode == "heal" && entity_instance.entity_weapon_force_max > 0;

        level_entities.Add(entity_instance);
        level_tiles[get_idx(tile_x, tile_y)].tile_entity = entity_instance;
        go.SetActive(true);
        entity_instance.update_hud_health();
    }

    /// <summary>
    /// Activates a unit's behaviour. Evade and pursue follow, in order, another unit on the
    /// behaviour tile, a pickup there, or the tile itself; guard keeps the unit's starting tile. A
    /// missing tile leaves the behaviour inactive.
    /// </summary>
    public void load_entity_behavior(game_entity entity) {
        if (!entity) return;
        if (!entity.alive) return;
        game_tile tile_behavior = null;
        switch (entity.entity_behavior_type.GetValue()) {
            case "evade":
            case "pursue":
                tile_behavior = get_tile(entity.entity_behavior_x.GetValue(), entity.entity_behavior_y.GetValue());
                if (!tile_behavior) return;
                entity.entity_behavior_active = true;
                // The unit's own tile counts only as a plain tile target.
                if (tile_behavior.tile_entity && tile_behavior.tile_entity != entity) {
                    entity.entity_behavior_entity = tile_behavior.tile_entity;
                    break;
                }
                if (tile_behavior.tile_pickup) {
                    entity.entity_behavior_pickup = tile_behavior.tile_pickup;
                    break;
                }
                entity.entity_behavior_tile = tile_behavior;
                break;
            case "guard":
                tile_behavior = entity.tile;
                if (!tile_behavior) return;
                entity.entity_behavior_active = true;
                entity.entity_behavior_tile = tile_behavior;
                break;
            case "kamikaze":
            case "chicken":
            case "gather":
                entity.entity_behavior_active = true;
                break;
            default:
                entity.entity_behavior_active = false;
                break;
        }
    }

    /// <summary>
    /// Detaches the camera and destroys the level object.
    /// </summary>
    public void unload_level() {
        cam.level = null;
        set_interactive(false);
        Destroy(gameObject);
        return;
    }

    public int get_idx(game_tile tile) {
        if (!tile) return -1;
        return get_idx(tile.tile_x, tile.tile_y);
    }

    /// <summary>
    /// Row-major index, or -1 outside the grid. Example: width 5, tile (2, 3) gives 3 * 5 + 2 = 17.
    /// </summary>
    public int get_idx(int tile_x, int tile_y) {
        if (tile_x < 0) return -1;
        if (tile_y < 0) return -1;
        if (tile_x >= level_width) return -1;
        if (tile_y >= level_height) return -1;
        return tile_y * level_width + tile_x;
    }

    public game_tile get_tile(int idx) {
        if (idx < 0) return null;
        if (idx >= level_tiles.Length) return null;
        return level_tiles[idx];
    }

    public game_tile get_tile(int tile_x, int tile_y) {
        if (tile_x < 0) return null;
        if (tile_y < 0) return null;
        if (tile_x >= level_width) return null;
        if (tile_y >= level_height) return null;
        return level_tiles[get_idx(tile_x, tile_y)];
    }

    /// <summary>
    /// Inverse of tile_to_world with rounding. Example on a 4 x 4 grid: world (0.4, 0, -0.2) gives
    /// x = 0.4 + 1.5 = 1.9 and y = 1.5 + 0.2 = 1.7, both round to 2, so tile (2, 2).
    /// </summary>
    public game_tile get_tile(Vector3 world) {
        var position_x = 0 - (((float) -level_width * 0.5f + 0.5f) - world.x);
        var position_z = ((float) level_height * 0.5f - 0.5f) - world.z;
        var tile_x = Mathf.RoundToInt(position_x);
        var tile_y = Mathf.RoundToInt(position_z);
        return get_tile(tile_x, tile_y);
    }

    public Vector3 tile_to_world(game_tile tile) {
        return tile_to_world(tile.tile_x, tile.tile_y);
    }

    /// <summary>
    /// Tile centre in level space; y grows toward negative z.
    /// </summary>
    public Vector3 tile_to_world(int x, int y) {
        return new Vector3(-((float) level_width * 0.5f) + 0.5f + ((float) x), 0f, ((float) level_height * 0.5f) - 0.5f - ((float) y));
    }

    public int tile_distance(game_tile tile1, game_tile tile2) {
        return tile_distance(tile1.tile_x, tile1.tile_y, tile2.tile_x, tile2.tile_y);
    }

    /// <summary>
    /// Manhattan distance; a diagonal step counts 2.
    /// </summary>
    public int tile_distance(int x1, int y1, int x2, int y2) {
        return System.Math.Abs(x2 - x1) + System.Math.Abs(y2 - y1);
    }


    /// <summary>
    /// Advances every queued command; one whose update returns true is finished and dropped. While
    /// anything remains, input stays off. On the frame the queue becomes empty, the log plays its
    /// next entry and DetectGameEnd runs; an already empty queue only asks the log.
    /// </summary>
    void UpdateQueue() {
        if (queue.Count < 1) {
            log.play(in_story);
            return;
        }
        List<game_cmd> NewQueue = new List<game_cmd>();
        foreach (game_cmd c in queue) {
            if (!c.update(Time.timeSinceLevelLoad)) {
                NewQueue.Add(c);
            }
        }
        queue = NewQueue;
        if (queue.Count > 0) {
            set_interactive(false);
        } else {
            log.play(in_story);
            if (queue.Count < 1) {
                StartCoroutine(DetectGameEnd());
            }
        }
        return;
    }

    void Update() {

        UpdateMultiplayer();

        UpdateQueue();

        // Admin shortcuts: W wins and L loses at once.
        if (app.admin && Input.GetKeyUp(KeyCode.W)) {
            EndLevelMissionCompleted();
        }

        if (app.admin && Input.GetKeyUp(KeyCode.L)) {
            EndLevelMissionFailed();
        }
    }

    /// <summary>
    /// Unit actions are recorded with log.add rather than applied; the matching log_* handler
    /// applies them.
    /// </summary>
    private void play_entity_turn_chat(game_entity entity, string message) {
        log.add(entity.player, "entity.chat", entity.map_id, 0, message);
    }

    private void play_entity_turn_skip(game_entity entity) {
        log.add(entity.player, "entity.skip", entity.map_id, 0, "");
    }

    private void play_booster(game_booster booster, game_tile tile) {
        booster.button_use_click(tile.tile_x, tile.tile_y);
    }

    /// <summary>
    /// A turn becomes up to two log entries: a move, tagged "weapon" when a shot follows, then a
    /// weapon entry tagged "move" when a move came first. The tags keep log_entity_weapon from
    /// ending the turn a second time and keep log_entity_move from turning the unit toward an
    /// enemy.
    /// </summary>
    private void play_entity_turn(game_entity entity, int move_idx, int weapon_idx) {
        bool move = move_idx >= 0 ? true : false;
        bool weapon = weapon_idx >= 0 ? true : false;
        if (move) {
            log.add(entity.player, "entity.move", entity.map_id, move_idx, weapon ? "weapon" : "");
        }
        if (weapon) {
            log.add(entity.player, "entity.weapon", entity.map_id, weapon_idx, move ? "move" : "");
        }
    }

    /// <summary>
    /// Applies a shot or blast. Every alive unit within Manhattan explode_radius of the aimed tile,
    /// except the shooter, is healed or damaged by calculate_affect, its animations starting a
    /// random 0 to 0.5 s after startTime. Survivors are hit, refreshed and turned; killed units
    /// die, may drop loot and fade, and their tile is freed at once.
    /// </summary>
    public void play_weapon(int weapon_idx, decimal force_pre, int from_x, int from_y, string mode, int explode_radius, int force_min, int force_max, game_entity playentity, game_player player, float startTime) {
        game_cmd cmd;

        game_tile from_tile = get_tile(from_x, from_y);
        // Loot requests are sent only from the view of the player who made the attack.
        bool local_view = false;
        if (playentity != null && playentity.player == GetLocalPlayer()) {
            local_view = true;
        } else if (player != null && player == GetLocalPlayer()) {
            local_view = true;
        }

        List<game_entity> affects = new List<game_entity>();
        game_tile at_tile = get_tile(weapon_idx);
        if (playentity) {
            // The unit on the aimed tile, or null, becomes the shooter's previous target for AI
            // scoring.
            playentity.prev_target = at_tile.tile_entity;
        }

        for (int i = at_tile.tile_x - explode_radius; i <= at_tile.tile_x + explode_radius; i++) {
            for (int j = at_tile.tile_y - explode_radius; j <= at_tile.tile_y + explode_radius; j++) {
                game_tile affect_tile = get_tile(i, j);
                if (!affect_tile) continue;
                // Radius 0 affects only the aimed tile.
                if (tile_distance(affect_tile, at_tile) > explode_radius) continue;
                if (!affect_tile.tile_entity) continue;
                if (playentity && affect_tile.tile_entity == playentity) continue;
                if (!affect_tile.tile_entity.alive) continue;
                affects.Add(affect_tile.tile_entity);
            }
        }

        float start_time_affected = startTime;

        foreach (game_entity affect in affects) {
            startTime = start_time_affected;
            startTime += Random.Range(0f, 0.5f);

            int current_affect = calculate_affect(force_min, force_max, force_pre);

            if (mode == "heal") {
                affect.heal(current_affect);

                cmd = new game_cmd();
                cmd.cam = cam;
                cmd.entity = affect;
                cmd.to_tile = from_tile;
                cmd.cmd = game_cmd.cmd_type.heal;
                cmd.start = startTime;
                cmd.duration = affect.custom.get_scconds_of_heal();
                queue.Add(cmd);
                startTime += cmd.duration;

                cmd = new game_cmd();
                cmd.cam = cam;
                cmd.entity = affect;
                cmd.to_tile = from_tile;
                cmd.cmd = game_cmd.cmd_type.hud;
                cmd.start = startTime;
                cmd.duration = 0f;
                queue.Add(cmd);
                startTime += cmd.duration;
            }

            if (mode == "damage") {
                affect.damage(current_affect);
                if (affect.alive) {
                    cmd = new game_cmd();
                    cmd.cam = cam;
                    cmd.entity = affect;
                    cmd.to_tile = from_tile;
                    cmd.cmd = game_cmd.cmd_type.hit;
                    cmd.start = startTime;
                    cmd.duration = affect.custom.get_scconds_of_hit();
                    queue.Add(cmd);
                    startTime += cmd.duration;

                    cmd = new game_cmd();
                    cmd.cam = cam;
                    cmd.entity = affect;
                    cmd.to_tile = from_tile;
                    cmd.cmd = game_cmd.cmd_type.hud;
                    cmd.start = startTime;
                    cmd.duration = 0f;
                    queue.Add(cmd);
                    startTime += cmd.duration;

                    cmd = new game_cmd();
                    cmd.cam = cam;
                    cmd.entity = affect;
                    cmd.to_tile = from_tile;
                    cmd.cmd = game_cmd.cmd_type.look;
                    cmd.start = startTime;
                    cmd.duration = affect.custom.get_seconds_to_turn();
                    queue.Add(cmd);
                    startTime += cmd.duration;
                } else {
                    bool local_player_hero = false;
                    if (affect.hero) {
                        var local_player = GetLocalPlayer();
                        if (local_player != null && local_player.entities.Contains(affect)) {
                            local_player_hero = true;
                            // Killing the local player's hero is reported with the level id.
                            app.hero.killed(level_id);
                        }
                    }

                    cmd = new game_cmd();
                    cmd.local_player_hero = local_player_hero;
                    cmd.cam = cam;
                    cmd.entity = affect;
                    cmd.to_tile = from_tile;
                    cmd.cmd = game_cmd.cmd_type.die;
                    cmd.start = startTime;
                    cmd.duration = affect.custom.get_scconds_of_kill();
                    queue.Add(cmd);
                    startTime += cmd.duration;

                    // Loot only when the victim's player is an enemy of the acting player. In
                    // story levels each map id pays out once, and the local view records it as
                    // collected.
                    if (player != null && affect.player.enemies.Contains(player)) {
                        if (level_strip_loot == 0 && (meta_level_type != "story" || !vars.is_last_level_collected(affect.map_id))) {
                            if (local_view && meta_level_type == "story") {
                                vars.add_last_level_collect(affect.map_id);
                            }
                            var product = new game_product();
                            product.load_by_json(affect.entity_value_product);
                            if (product.is_active(true)) {
                                if (local_view) {
                                    vars.queue_push("get_product", "entity_kill", null, product.product_id.ToString(), level_id.ToString(), affect.entity_id.ToString(), null, null, null);
                                }
                                cmd = new game_cmd();
                                cmd.cam = cam;
                                cmd.entity = affect;
                                cmd.to_tile = affect.tile;
                                cmd.cmd = game_cmd.cmd_type.entity_consume;
                                cmd.product_value_object = Instantiate(product_value_prefab);
                                cmd.product_value_object.transform.SetParent(level_canvas.transform, false);
                                cmd.product_value_object.SetActive(false);
                                cmd.consume_local_player = local_view;
                                cmd.start = startTime;
                                cmd.duration = 0.1f;
                                queue.Add(cmd);
                            }
                        }
                    }
                    // The tile is freed when the kill is queued, before the fade plays.
                    if (affect.tile) {
                        affect.tile.tile_entity = null;
                    }
                    affect.tile = null;
                    cmd = new game_cmd();
                    cmd.cam = cam;
                    cmd.entity = affect;
                    cmd.to_tile = from_tile;
                    cmd.cmd = game_cmd.cmd_type.fadeOut;
                    cmd.start = startTime;
                    cmd.duration = affect.custom.get_scconds_of_fade();
                    queue.Add(cmd);
                    startTime += cmd.duration;
                }
            }
        }
    }

    public void player_alive() {
        log.add(GetLocalPlayer(), "player.alive", 0, 0, "");
    }

    public game_entity get_entity_by_map_id(int map_id) {
        foreach (game_entity entity in level_entities) {
            if (entity.map_id != map_id) continue;
            return entity;
        }
        return null;
    }

    /// <summary>
    /// Interpolates between min and max by pre, rounding .5 to even. Example: min 4, max 10, pre
    /// 0.5 gives 4 + 3 = 7; pre 0.75 gives 4.5, which rounds to 4, so 8.
    /// </summary>
    public int calculate_affect(int min, int max, decimal pre) {
        if (max == min) return min;
        int add = (int) System.Math.Round((max - min) * pre);
        return min + add;
    }

    /// <summary>
    /// Marks the unit used and tells its player a turn was spent.
    /// </summary>
    void end_entity_turn(game_entity entity) {
        entity.turn_used_this_round = true;
        entity.player.EndTurn();
        return;
    }

    /// <summary>
    /// Ids start above width * height * 10, so they never match a tile-index map id. Example: on a
    /// 10 x 10 grid the first id is 1001.
    /// </summary>
    public int generate_new_map_id() {
        if (next_map_id < 0) {
            next_map_id = level_width * level_height * 10;
        }
        next_map_id++;
        return next_map_id;
    }

    /// <summary>
    /// Before a logged action is applied, marks, booster and selection are cleared so the board
    /// shows no stale choices.
    /// </summary>
    void log_start() {
        mark_to_clear();
        booster_unselect();
        if (selected_entity) {
            selected_entity.select(false);
        }
        selected_entity = null;
        StartCoroutine(update_unit_buttons());
    }

    /// <summary>
    /// A player leaving. If the opponent left and the local side has not completed its mission, the
    /// battle switches to AI and continues; otherwise the level ends as a win or loss.
    /// </summary>
    public void log_player_left(game_log log) {
        if (log.team != 1 && log.team != -1) return;
        var player = GetLocalPlayer();
        bool weWin = true;
        if (log.team == player.team) {
            weWin = false;
        }
        if (weWin && !player.isMissionCompleted()) {
            battle.switch_to_ai();
            return;
        }
        if (weWin) {
            EndLevelMissionCompleted();
        } else {
            EndLevelMissionFailed();
        }
        battle.end_game(weWin);
    }

    public void log_player_win(game_log log) {
        // log.team is the winning team; only teams 1 and -1 end the level.
        if (log.team != 1 && log.team != -1) return;
        bool we_win = false;
        // With no human side, the current player stands for the local one, as in DetectGameEnd.
        if (log.team == (GetLocalPlayer() ?? GetCurrentPlayer()).team) {
            we_win = true;
        }
        if (we_win) {
            EndLevelMissionCompleted();
        } else {
            EndLevelMissionFailed();
        }
        battle.end_game(we_win);
    }

    /// <summary>
    /// True when a win by the opponent's loss should continue: the local mission is not complete,
    /// the local team is not the civilians' side, and the civilians still have units alive.
    /// </summary>
    bool continue_after_opp_lose(game_player player) {
        if (player.isMissionCompleted()) return false;
        if (level_civilians_side == player.team) return false;
        var civilians_player = GetPlayerByTeam(0);
        if (civilians_player == null) return false;
        if (civilians_player.total_alive_entites() < 1) return false;
        return true;
    }

    /// <summary>
    /// log.team is the losing team. A loss by the other team is a win unless play continues against
    /// AI. A local loss ends with the reason in log.text, and unknown reasons count as mission
    /// failed.
    /// </summary>
    public void log_player_lose(game_log log) {
        if (log.team != 1 && log.team != -1) return;
        bool win = false;
        var player = GetLocalPlayer() ?? GetCurrentPlayer();
        if (log.team != player.team) {
            win = true;
        }
        if (win && continue_after_opp_lose(player)) {
            battle.switch_to_ai();
            return;
        }
        if (win) {
            EndLevelMissionCompleted();
        } else {
            if (log.text == "LevelTimesUp") {
                EndLevelTimesUp();
            } else if (log.text == "LevelRoundsLimit") {
                EndLevelRoundsLimit();
            } else if (log.text == "LevelMissionFailed") {
                EndLevelMissionFailed();
            } else {
                EndLevelMissionFailed();
            }
        }
        battle.end_game(win);
    }

    /// <summary>
    /// Makes every non-local player a local CPU. A short delay command makes the queue drain again,
    /// which runs DetectGameEnd and hands out the next turn.
    /// </summary>
    public void log_player_ai(game_log log) {
        log_start();
        foreach (var player in players) {
            if (player.local) continue;
            player.local = true;
            player.human = false;
        }
        game_cmd cmd = new game_cmd();
        cmd.cmd = game_cmd.cmd_type.delay;
        cmd.start = Time.timeSinceLevelLoad;
        cmd.duration = 0.1f;
        queue.Add(cmd);
    }

    /// <summary>
    /// Gives a non-local player a hero with a random skin, logged as player.hero; only teams 1 and
    /// -1 also update the opponent picture.
    /// </summary>
    public void log_player_random(game_log log) {
        var player = GetPlayerByTeam(log.team);
        if (player == null) return;
        if (player == GetLocalPlayer()) return;
        var hero_json = app.hero.GetHeroWithRandomSkin();
        this.log.add(player, "player.hero", 0, 0, helper.json_encode(hero_json));
        if (log.team != 1 && log.team != -1) return;
        app.ui.set_right_user_image(app.screenshot.entity_face_texture(hero_json["model"].ToString(), 128));
        return;
    }

    /// <summary>
    /// Marks a team ready and lets PlayerReadyHandle start the game once all are.
    /// </summary>
    public void log_player_ready(game_log log) {
        log_start();
        var player = GetPlayerByTeam(log.team);
        if (player == null) return;
        player.ready = true;
        PlayerReadyHandle();
        return;
    }

    // A real opponent is kept as a friend (vars.add_friend stores it once name and image are both known).
    string opponent_username = "", opponent_userimage = "";

    /// <summary>
    /// Each entry updates its half and calls add_friend with both halves as known so far.
    /// </summary>
    public void log_player_userimage(game_log log) {
        if (log.team != 1 && log.team != -1) return;
        if (GetLocalPlayer().team != log.team) {
            app.ui.set_right_user_image(log.text);
            opponent_userimage = log.text;
            vars.add_friend(opponent_username, log.by, opponent_userimage);
        }
    }

    public void log_player_username(game_log log) {
        if (log.team != 1 && log.team != -1) return;
        if (GetLocalPlayer().team != log.team) {
            app.ui.set_right_user_name(log.text);
            opponent_username = log.text;
            vars.add_friend(opponent_username, log.by, opponent_userimage);
        }
    }

    /// <summary>
    /// Chat ends the unit's turn and queues a focus and a speech bubble whose length comes from
    /// prepare_speak.
    /// </summary>
    public void log_entity_chat(game_log log) {
        log_start();
        var entity = get_entity_by_map_id(log.source);
        if (!entity) return;
        // This chat text doubles the unit's scale.
        if (log.text == "makemebig") {
            entity.transform.localScale = Vector3.one * 2f;
        }
        set_interactive(false);

        end_entity_turn(entity);

        game_cmd cmd;
        float startTime = Time.timeSinceLevelLoad;

        cmd = new game_cmd();
        cmd.cam = cam;
        cmd.to_tile = entity.tile;
        cmd.cmd = game_cmd.cmd_type.focus;
        cmd.start = startTime;
        cmd.duration = 0.5f;
        queue.Add(cmd);

        cmd = new game_cmd();
        cmd.cam = cam;
        cmd.entity = entity;
        cmd.cmd = game_cmd.cmd_type.speak;
        cmd.start = startTime;
        cmd.duration = entity.prepare_speak(log.text);
        queue.Add(cmd);
    }

    /// <summary>
    /// Skip ends the turn; the delay command lets the queue drain and trigger DetectGameEnd.
    /// </summary>
    public void log_entity_skip(game_log log) {
        log_start();
        Debug.Log("log_entity_skip");
        var entity = get_entity_by_map_id(log.source);
        if (!entity) return;
        if (entity.player == GetLocalPlayer()) {
            app.audioManager.play_command((entity ? entity.map_id : 0) * level_id);
        }
        set_interactive(false);
        end_entity_turn(entity);
        game_cmd cmd = new game_cmd();
        cmd.cmd = game_cmd.cmd_type.delay;
        cmd.start = Time.timeSinceLevelLoad;
        cmd.duration = 0.1f;
        queue.Add(cmd);
    }

    /// <summary>
    /// Applies a logged move: ends the unit's turn, queues one move per path step, then handles a
    /// pickup on the final tile, a rescue, and a look toward the nearest enemy. Turn bookkeeping
    /// happens even if the unit is dead; the animation is skipped then.
    /// </summary>
    public void log_entity_move(game_log log) {
        log_start();
        var entity = get_entity_by_map_id(log.source);
        if (!entity) return;
        if (!get_tile(log.target)) return;
        set_interactive(false);

        end_entity_turn(entity);

        if (!entity.alive) return;

        game_player player = entity.player;
        bool local = player == GetLocalPlayer();
        bool hostile = player.enemies.Contains(GetLocalPlayer());
        game_tile source_tile = entity.tile;
        game_tile target_tile = get_tile(log.target);
        // The path range is width * height: any tile the unit can reach around blockers.
        List<int> path_idx = get_move_path_idx(level_width * level_height, source_tile.tile_x, source_tile.tile_y, target_tile.tile_x, target_tile.tile_y);

        // Sounds: the command sound for a local unit, the enemy move sound for hostiles at most
        // every 10 s.
        if (local) {
            app.audioManager.play_command((entity ? entity.map_id : 0) * level_id);
        } else if (hostile && Time.realtimeSinceStartup > next_call_to_audio_play_enemy_move) {
            app.audioManager.play_enemy_move();
            next_call_to_audio_play_enemy_move = Time.realtimeSinceStartup + 10f;
        }

        float startTime = Time.timeSinceLevelLoad;
        game_cmd cmd;
        game_tile last_to_tile = null;
        game_pickup last_to_tile_pickup = null;
        if (path_idx != null && path_idx.Count > 0) {
            for (int i = 0; i < path_idx.Count; i++) {
                int path_idx_i = path_idx[i];
                bool move_last_step = false;
                if (i >= path_idx.Count - 1) move_last_step = true;

                float move_time = entity.custom.get_seconds_to_move_one_tile();
                cmd = new game_cmd();
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = get_tile(path_idx_i);
                cmd.cmd = game_cmd.cmd_type.move;
                cmd.start = startTime;
                cmd.duration = move_time;
                // Only the final step carries the pickup; elevating pickups rise on every step,
                // the last one included.
                last_to_tile_pickup = cmd.to_tile.tile_pickup;
                if (last_to_tile_pickup && move_last_step) {
                    cmd.pickup = last_to_tile_pickup;
                }
                queue.Add(cmd);
                if (last_to_tile_pickup && last_to_tile_pickup.elevate_when_entity_pass) {
                    cmd = new game_cmd();
                    cmd.cam = cam;
                    cmd.pickup = last_to_tile_pickup;
                    cmd.to_tile = get_tile(path_idx_i);
                    cmd.cmd = game_cmd.cmd_type.elevate;
                    cmd.start = startTime;
                    cmd.duration = move_time + move_time * 1f;
                    queue.Add(cmd);
                }
                startTime = startTime + move_time;
                last_to_tile = get_tile(path_idx_i);
            }
            // prev_tile changes only when a path existed.
            entity.prev_tile = entity.tile;
        }

        // Collection: the reward appears after the pickup's own duration and the tile forgets the
        // pickup. Damage and heal pickups then affect units within their explode radius, using
        // log.force for the amount.
        if (last_to_tile && last_to_tile.tile_pickup) {
            var pickup = last_to_tile.tile_pickup;
            pickup.picked_by_player = entity.player;
            startTime += pickup.get_duration();

            if (level_strip_loot == 0 && (meta_level_type != "story" || !vars.is_last_level_collected(pickup.map_id))) {
                if (local && meta_level_type == "story") {
                    vars.add_last_level_collect(pickup.map_id);
                }
                var product = new game_product();
                product.load_by_json(pickup.pickup_value_product);
                if (product.is_active(true)) {
                    if (local) {
                        vars.queue_push("get_product", "pickup_collect", null, product.product_id.ToString(), level_id.ToString(), null, pickup.pickup_id.ToString(), null, null);
                    }
                    cmd = new game_cmd();
                    cmd.cam = cam;
                    cmd.pickup = pickup;
                    cmd.to_tile = pickup.tile;
                    cmd.cmd = game_cmd.cmd_type.pickup_consume;
                    cmd.product_value_object = Instantiate(product_value_prefab);
                    cmd.product_value_object.transform.SetParent(level_canvas.transform, false);
                    cmd.product_value_object.SetActive(false);
                    cmd.consume_local_player = local;
                    cmd.start = startTime;
                    cmd.duration = 0.1f;
                    queue.Add(cmd);
                }
            }
            // Cleared before the blast scan, so the pickup is collected once.
            last_to_tile.tile_pickup = null;

            if (pickup.pickup_mode == "damage" || pickup.pickup_mode == "heal") {
                List<game_entity> affects = new List<game_entity>();
                game_tile at_tile = last_to_tile;
                for (int i = at_tile.tile_x - pickup.pickup_explode_radius.GetValue(); i <= at_tile.tile_x + pickup.pickup_explode_radius.GetValue(); i++) {
                    for (int j = at_tile.tile_y - pickup.pickup_explode_radius.GetValue(); j <= at_tile.tile_y + pickup.pickup_explode_radius.GetValue(); j++) {
                        game_tile affect_tile = get_tile(i, j);
                        if (!affect_tile) continue;
                        if (tile_distance(affect_tile, at_tile) > pickup.pickup_explode_radius.GetValue()) continue;
                        // The moving unit counts at the final tile by reference rather than
                        // through tile_entity.
                        if (affect_tile == last_to_tile) {
                            if (entity.alive && !affects.Contains(entity)) {
                                affects.Add(entity);
                            }
                        } else if (affect_tile.tile_entity && affect_tile.tile_entity.alive) {
                            if (!affects.Contains(affect_tile.tile_entity)) {
                                affects.Add(affect_tile.tile_entity);
                            }
                        }
                    }
                }
                float entity_start_time = startTime;
                foreach (game_entity affect in affects) {
                    startTime = entity_start_time; //delay against each entity
                    startTime += Random.Range(0f, 0.5f);
                    // The same log.force fraction sets the amount for every affected unit.
                    int current_affect = calculate_affect(pickup.pickup_force_min.GetValue(), pickup.pickup_force_max.GetValue(), log.force);
                    if (pickup.pickup_mode == "heal") {
                        affect.heal(current_affect);

                        cmd = new game_cmd();
                        cmd.cam = cam;
                        cmd.entity = affect;
                        cmd.to_tile = at_tile;
                        cmd.cmd = game_cmd.cmd_type.heal;
                        cmd.start = startTime;
                        cmd.duration = affect.custom.get_scconds_of_heal();
                        queue.Add(cmd);
                        startTime += cmd.duration;

                        cmd = new game_cmd();
                        cmd.cam = cam;
                        cmd.entity = affect;
                        cmd.to_tile = at_tile;
                        cmd.cmd = game_cmd.cmd_type.hud;
                        cmd.start = startTime;
                        cmd.duration = 0f;
                        queue.Add(cmd);
                        startTime += cmd.duration;
                    }
                    if (pickup.pickup_mode == "damage") {
                        affect.damage(current_affect);
                        if (affect.alive) {
                            cmd = new game_cmd();
                            cmd.cam = cam;
                            cmd.entity = affect;
                            cmd.to_tile = at_tile;
                            cmd.cmd = game_cmd.cmd_type.hit;
                            cmd.start = startTime;
                            cmd.duration = affect.custom.get_scconds_of_hit();
                            queue.Add(cmd);
                            startTime += cmd.duration;

                            cmd = new game_cmd();
                            cmd.cam = cam;
                            cmd.entity = affect;
                            cmd.to_tile = at_tile;
                            cmd.cmd = game_cmd.cmd_type.hud;
                            cmd.start = startTime;
                            cmd.duration = 0f;
                            queue.Add(cmd);
                            startTime += cmd.duration;

                            // Other survivors turn toward the blast; the mover does not.
                            if (affect != entity) {
                                cmd = new game_cmd();
                                cmd.cam = cam;
                                cmd.entity = affect;
                                cmd.to_tile = at_tile;
                                cmd.cmd = game_cmd.cmd_type.look;
                                cmd.start = startTime;
                                cmd.duration = affect.custom.get_seconds_to_turn();
                                queue.Add(cmd);
                                startTime += cmd.duration;
                            }
                        } else {
                            bool local_entity = false;
                            if (affect.hero) {
                                var local_player = GetLocalPlayer();
                                if (local_player != null && local_player.entities.Contains(affect)) {
                                    local_entity = true;
                                    app.hero.killed(level_id);
                                }
                            }

                            cmd = new game_cmd();
                            cmd.local_player_hero = local_entity;
                            cmd.cam = cam;
                            cmd.entity = affect;
                            cmd.to_tile = at_tile;
                            cmd.cmd = game_cmd.cmd_type.die;
                            cmd.start = startTime;
                            cmd.duration = affect.custom.get_scconds_of_kill();
                            queue.Add(cmd);
                            startTime += cmd.duration;
                            // Loot for kills goes only to enemies of the mover's player.
                            if (entity.player.enemies.Contains(affect.player)) {
                                if (level_strip_loot == 0 && (meta_level_type != "story" || !vars.is_last_level_collected(affect.map_id))) {
                                    if (local && meta_level_type == "story") {
                                        vars.add_last_level_collect(affect.map_id);
                                    }
                                    var product = new game_product();
                                    product.load_by_json(affect.entity_value_product);
                                    if (product.is_active(true)) {
                                        if (local) {
                                            vars.queue_push("get_product", "entity_kill", null, product.product_id.ToString(), level_id.ToString(), affect.entity_id.ToString(), null, null, null);
                                        }
                                        cmd = new game_cmd();
                                        cmd.cam = cam;
                                        cmd.entity = affect;
                                        cmd.to_tile = affect.tile;
                                        cmd.cmd = game_cmd.cmd_type.entity_consume;
                                        cmd.product_value_object = Instantiate(product_value_prefab);
                                        cmd.product_value_object.transform.SetParent(level_canvas.transform, false);
                                        cmd.product_value_object.SetActive(false);
                                        cmd.consume_local_player = local;
                                        cmd.start = startTime;
                                        cmd.duration = 0.1f;
                                        queue.Add(cmd);
                                    }
                                }
                            }
                            if (affect.tile) {
                                affect.tile.tile_entity = null;
                            }
                            affect.tile = null;
                            // The final tile is emptied as well, so a mover killed by its own
                            // pickup leaves it free.
                            last_to_tile.tile_entity = null;
                            cmd = new game_cmd();
                            cmd.cam = cam;
                            cmd.entity = affect;
                            cmd.to_tile = at_tile;
                            cmd.cmd = game_cmd.cmd_type.fadeOut;
                            cmd.start = startTime;
                            cmd.duration = affect.custom.get_scconds_of_fade();
                            queue.Add(cmd);
                            startTime += cmd.duration;
                        }
                    }
                }
            }
        }

        // Reaching a rescue tile removes a unit that some rule asks to rescue, as rescued rather
        // than killed.
        if (last_to_tile && entity.alive && last_to_tile.rescue_times > 0 && is_entity_need_rescue(entity)) {
            entity.rescued = true;
            entity.alive = false;
            if (entity.tile) {
                entity.tile.tile_entity = null;
            }
            entity.tile = null;
            last_to_tile.tile_entity = null;
            cmd = new game_cmd();
            cmd.cam = cam;
            cmd.entity = entity;
            cmd.to_tile = last_to_tile;
            cmd.cmd = game_cmd.cmd_type.entity_rescue;
            cmd.start = startTime;
            cmd.duration = entity.custom.get_scconds_of_heal() * 2;
            queue.Add(cmd);
            // Each rescue uses one of the tile's rescues; at 0 a tile_rescue animation follows.
            last_to_tile.rescue_times--;
            if (last_to_tile.rescue_times < 1) {
                cmd = new game_cmd();
                cmd.cam = cam;
                cmd.to_tile = last_to_tile;
                cmd.cmd = game_cmd.cmd_type.tile_rescue;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_seconds_to_move_one_tile();
                queue.Add(cmd);
                startTime += cmd.duration;
            }
        }

        // After a plain move, the unit turns to the nearest hostile within a square of move_range
        // around its tile.
        if (last_to_tile && entity.alive && string.IsNullOrEmpty(log.text)) {
            int entity_move_range = entity.entity_move_range.GetValue();
            game_tile tile_near = null;
            for (int i = last_to_tile.tile_x - entity_move_range; i <= last_to_tile.tile_x + entity_move_range; i++) {
                for (int j = last_to_tile.tile_y - entity_move_range; j <= last_to_tile.tile_y + entity_move_range; j++) {
                    game_tile affect_tile = get_tile(i, j);
                    if (affect_tile == null) continue;
                    if (affect_tile == last_to_tile) continue;
                    if (affect_tile.tile_entity == null) continue;
                    if (!affect_tile.tile_entity.alive) continue;
                    if (!affect_tile.tile_entity.player.enemies.Contains(entity.player)) continue;
                    if (tile_near == null) tile_near = affect_tile;
                    // <= lets a later tile at equal distance win.
                    if (tile_distance(last_to_tile, affect_tile) <= tile_distance(last_to_tile, tile_near)) {
                        tile_near = affect_tile;
                    }
                }
            }
            if (tile_near != null) {
                cmd = new game_cmd();
                cmd.cam = cam;
                cmd.entity = entity;
                cmd.to_tile = tile_near;
                cmd.cmd = game_cmd.cmd_type.look;
                cmd.start = startTime;
                cmd.duration = entity.custom.get_seconds_to_turn();
                queue.Add(cmd);
                startTime += cmd.duration;
            }
        }
    }

    /// <summary>
    /// True if any player's rules contain a rescue for this unit.
    /// </summary>
    bool is_entity_need_rescue(game_entity entity) {
        foreach (var player in players) {
            foreach (var rule in player.rules) {
                if (rule.entity_map_id != entity.map_id) continue;
                if (rule.action != "rescue") continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Applies a logged attack: ends the turn unless a logged move already did, turns the unit,
    /// plays the attack, and hands force, mode, radius and the unit's tile to play_weapon, starting
    /// after both animations.
    /// </summary>
    public void log_entity_weapon(game_log log) {
        log_start();
        var entity = get_entity_by_map_id(log.source);
        if (!entity) return;
        if (!get_tile(log.target)) return;
        set_interactive(false);

        if (log.text != "move") {
            end_entity_turn(entity);
        }

        if (!entity.alive) return;

        game_player player = entity.player;
        bool local = player == GetLocalPlayer();
        bool hostile = player.enemies.Contains(GetLocalPlayer());
        int weapon_idx = log.target;

        if (log.text != "move") {
            if (local) {
                app.audioManager.play_command((entity ? entity.map_id : 0) * level_id);
            } else if (hostile) {
                app.audioManager.play_enemy_attack();
            }
        }
        float startTime = Time.timeSinceLevelLoad;
        game_cmd cmd;

        // The look and then the attack run back to back; their durations push startTime for the
        // impact.
        cmd = new game_cmd();
        cmd.cam = cam;
        cmd.entity = entity;
        cmd.to_tile = get_tile(weapon_idx);
        cmd.cmd = game_cmd.cmd_type.look;
        cmd.start = startTime;
        cmd.duration = entity.custom.get_seconds_to_turn();
        queue.Add(cmd);
        startTime += cmd.duration;

        cmd = new game_cmd();
        cmd.cam = cam;
        cmd.entity = entity;
        cmd.to_tile = get_tile(weapon_idx);
        cmd.cmd = game_cmd.cmd_type.attack;
        cmd.start = startTime;
        cmd.duration = entity.custom.get_seconds_of_weapon_use();
        queue.Add(cmd);
        startTime += cmd.duration;

        play_weapon(weapon_idx, log.force, entity.tile.tile_x, entity.tile.tile_y, entity.entity_weapon_mode.GetValue(), entity.entity_weapon_explode_radius.GetValue(), entity.entity_weapon_force_min.GetValue(), entity.entity_weapon_force_max.GetValue(), entity, entity.player, startTime);
    }

    /// <summary>
    /// Uses the booster whose name is log.text. When play_log reports it was played, input stays
    /// off until the queue drains.
    /// </summary>
    public void log_booster(game_log log) {
        log_start();
        var player = GetPlayerByTeam(log.team);
        var tile = get_tile(log.target);
        if (player == null || !tile) return;
        foreach (var booster in boosters) {
            if (booster.booster_name != log.text) continue;
            if (booster.play_log(player, tile.tile_x, tile.tile_y, log.force)) {
                set_interactive(false);
            }
        }
    }

    /// <summary>
    /// Stores the team's hero and rebuilds every alive hero unit of that team from the new model.
    /// The new instance keeps position, rotation, ids, behaviour, turn state, map id, team and
    /// player, and takes the hero's stats. It replaces the old one in level_entities, on its tile
    /// and in its player's list before the old object is destroyed.
    /// </summary>
    public void log_level_hero(game_log log) {
        var hash = app.hero.json_to_hash(log.text);
        if (team_hero.ContainsKey(log.team)) {
            team_hero[log.team] = hash;
        } else {
            team_hero.Add(log.team, hash);
        }
        var new_team_hero = get_team_hero(log.team);

        // A copy list is built, so level_entities is not changed while it is being iterated.
        List<game_entity> new_level_entities = new List<game_entity>();
        foreach (game_entity entity in level_entities) {
            new_level_entities.Add(entity);
            if (!entity.alive) continue;
            if (!entity.hero) continue;
            if (entity.team != log.team) continue;
            int tile_x = entity.tile.tile_x;
            int tile_y = entity.tile.tile_y;

            string[] parts = ((string) new_team_hero["model"]).Split(new string[] { "_" }, System.StringSplitOptions.None);
            if (parts.Length < 1) continue;
            string prefab_entity_name = parts[0];
            var prefab_entity = get_prefab_by_name(prefab_entity_name, prefab_entities);
            if (prefab_entity == null) continue;
            string tile_model_props = "";
            if (parts.Length > 1) {
                string[] parts2 = new string[parts.Length - 1];
                for (int i = 1; i < parts.Length; i++) {
                    parts2[i - 1] = parts[i];
                }
                tile_model_props = string.Join("_", parts2);
            }

            var go = (GameObject) Instantiate(prefab_entity, Vector3.zero, Quaternion.identity);
            go.transform.parent = container_entities;
            go.transform.localPosition = new Vector3(tile_x, 0, -tile_y);
            go.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
            // The old unit's facing is carried over.
            go.transform.localEulerAngles = entity.transform.localEulerAngles;

            var entity_instance = go.GetComponent<game_entity>();
            entity_instance.SetProps(tile_model_props);
            entity_instance.tile = entity_instance.prev_tile = get_tile(tile_x, tile_y);

            entity_instance.entity_id = entity.entity_id;
            entity_instance.entity_value_product = entity.entity_value_product;

            entity_instance.entity_behavior_type = entity.entity_behavior_type;
            entity_instance.entity_behavior_x = entity.entity_behavior_x;
            entity_instance.entity_behavior_y = entity.entity_behavior_y;
            entity_instance.entity_behavior_radius = entity.entity_behavior_radius;

            if (new_team_hero.ContainsKey("entity_health")) {
                entity_instance.entity_health = System.Convert.ToInt32(new_team_hero["entity_health"]);
            }
            if (new_team_hero.ContainsKey("entity_health_full")) {
                entity_instance.entity_health_full = System.Convert.ToInt32(new_team_hero["entity_health_full"]);
            }
            if (new_team_hero.ContainsKey("entity_move_range")) {
                entity_instance.entity_move_range = System.Convert.ToInt32(new_team_hero["entity_move_range"]);
            }
            if (new_team_hero.ContainsKey("entity_weapon_type")) {
                entity_instance.entity_weapon_type = (string) new_team_hero["entity_weapon_type"];
            }
            if (new_team_hero.ContainsKey("entity_weapon_mode")) {
                entity_instance.entity_weapon_mode = (string) new_team_hero["entity_weapon_mode"];
            }
            if (new_team_hero.ContainsKey("entity_weapon_range_min")) {
                entity_instance.entity_weapon_range_min = System.Convert.ToInt32(new_team_hero["entity_weapon_range_min"]);
            }
            if (new_team_hero.ContainsKey("entity_weapon_range_max")) {
                entity_instance.entity_weapon_range_max = System.Convert.ToInt32(new_team_hero["entity_weapon_range_max"]);
            }
            if (new_team_hero.ContainsKey("entity_weapon_force_min")) {
                entity_instance.entity_weapon_force_min = System.Convert.ToInt32(new_team_hero["entity_weapon_force_min"]);
            }
            if (new_team_hero.ContainsKey("entity_weapon_force_max")) {
                entity_instance.entity_weapon_force_max = System.Convert.ToInt32(new_team_hero["entity_weapon_force_max"]);
            }
            if (new_team_hero.ContainsKey("entity_weapon_explode_radius")) {
                entity_instance.entity_weapon_explode_radius = System.Convert.ToInt32(new_team_hero["entity_weapon_explode_radius"]);
            }
            if (new_team_hero.ContainsKey("entity_move_range_with_weapon")) {
                entity_instance.entity_move_range_with_weapon = System.Convert.ToInt32(new_team_hero["entity_move_range_with_weapon"]);
            }

            if (new_team_hero.ContainsKey("entity_behavior_type")) {
                entity_instance.entity_behavior_type = (string) new_team_hero["entity_behavior_type"];
            }
            if (new_team_hero.ContainsKey("entity_behavior_x")) {
                entity_instance.entity_behavior_x = System.Convert.ToInt32(new_team_hero["entity_behavior_x"]);
            }
            if (new_team_hero.ContainsKey("entity_behavior_y")) {
                entity_instance.entity_behavior_y = System.Convert.ToInt32(new_team_hero["entity_behavior_y"]);
            }
            if (new_team_hero.ContainsKey("entity_behavior_radius")) {
                entity_instance.entity_behavior_radius = System.Convert.ToInt32(new_team_hero["entity_behavior_radius"]);
            }

            entity_instance.hero = true;
            entity_instance.can_move = entity_instance.entity_move_range > 0;
            entity_instance.has_weapon = entity_instance.entity_weapon_type == "none" ? false : true;
            entity_instance.can_damage = entity_instance.has_weapon && entity_instance.entity_weapon_mode == "damage" && entity_instance.entity_weapon_force_max > 0;
            entity_instance.can_heal = entity_instance.has_weapon && entity_instance.entity_weapon_mode == "heal" && entity_instance.entity_weapon_force_max > 0;

            // The turn state carries over, so a unit that already acted stays used.
            entity_instance.turn_used_this_round = entity.turn_used_this_round;
            entity_instance.map_id = entity.map_id;
            entity_instance.team = entity.team;

            level_tiles[get_idx(tile_x, tile_y)].tile_entity = entity_instance;
            go.SetActive(true);
            load_entity_behavior(entity_instance);

            entity_instance.player = entity.player;
            int new_lvl_idx = new_level_entities.IndexOf(entity);
            new_level_entities[new_lvl_idx] = entity_instance;

            int pl_id = entity.player.entities.IndexOf(entity);
            entity.player.entities[pl_id] = entity_instance;
            // Destroyed only after every reference points at the new instance.
            DestroyImmediate(entity.gameObject);
        }
        level_entities = new_level_entities;
    }

    /// <summary>
    /// A click while a booster waits. A tile outside the booster's allowed set cancels the booster
    /// and lets the click be handled normally; an allowed tile plays it.
    /// </summary>
    bool tile_booster(game_tile tile, int tile_side) {
        if (!selected_booster) return false;
        var player = GetCurrentPlayer();
        if (player == null) return false;
        var idx = get_idx(tile);
        var booster = selected_booster;
        if (!get_booster_idx(selected_booster.tile_select, player.team).ContainsKey(idx)) {
            booster_unselect();
            return false;
        }
        mark_to_clear(null);
        booster_unselect(false);
        play_booster(booster, tile);
        if (is_local_player()) {
            app.audioManager.play_command(level_id);
        }
        return true;
    }

    /// <summary>
    /// Tries to act with the selected unit on the clicked tile. The get_action_idx codes are 1
    /// attack only, 10 move only, 11 both, and 101 attack on a tile holding a unit. On 11 the click
    /// side chooses: 1 attacks, -1 moves. 101 acts only on side 1; on side -1 the click falls
    /// through to selection.
    /// </summary>
    bool tile_action(game_tile tile, int tile_side) {
        if (tile == null) return false;
        if (!selected_entity) return false;
        if (selected_entity.player != players[current_player]) return false;
        if (selected_entity.turn_used_this_round) return false;
        // Clicking the unit's own tile consumes the click without acting.
        if (selected_entity.tile == tile) return true;

        int entity_tile_x = selected_entity.tile.tile_x;
        int entity_tile_y = selected_entity.tile.tile_y;
        int entity_move_range = selected_entity.entity_move_range.GetValue();
        int entity_weapon_range_min = selected_entity.entity_weapon_range_min.GetValue();
        int entity_weapon_range_max = selected_entity.entity_weapon_range_max.GetValue();
        int entity_weapon_move_range = selected_entity.entity_move_range_with_weapon.GetValue();
        string entity_weapon_type = selected_entity.entity_weapon_type.GetValue();

        if (!selected_entity.can_move) entity_move_range = 0;
        if (!selected_entity.has_weapon) entity_weapon_range_max = 0;
        int target_idx = get_idx(tile);

        Dictionary<int, int> actions = get_action_idx(selected_entity, entity_move_range, entity_tile_x, entity_tile_y, entity_weapon_type, entity_weapon_move_range, entity_weapon_range_min, entity_weapon_range_max);
        if (!actions.ContainsKey(target_idx)) return false;
        int actions_action = actions[target_idx];

        if (actions_action == 1 || (actions_action == 11 && tile_side == 1) || (actions_action == 101 && tile_side == 1)) {
            Dictionary<int, int> weapon_idx = get_weapon_idx(selected_entity.entity_weapon_type.GetValue(), selected_entity.entity_move_range_with_weapon.GetValue(), selected_entity.tile.tile_x, selected_entity.tile.tile_y, selected_entity.entity_weapon_range_min.GetValue(), selected_entity.entity_weapon_range_max.GetValue());
            int target_idx2 = get_idx(tile);
            // A range value above -1 is the tile to move to first, logged as move plus weapon; -1
            // fires in place.
            if (weapon_idx.ContainsKey(target_idx2)) {
                if (weapon_idx[target_idx2] > -1) {
                    mark_to_clear();
                    play_entity_turn(selected_entity, weapon_idx[target_idx2], target_idx2);
                    booster_unselect();
                    selected_entity.select(false);
                    selected_entity = null;
                } else {
                    mark_to_clear();
                    play_entity_turn(selected_entity, -1, target_idx2);
                    booster_unselect();
                    selected_entity.select(false);
                    selected_entity = null;
                }
                StartCoroutine(update_unit_buttons());
                return true;
            }
        }
        // Moves are checked again against reach with units blocking.
        if (actions_action == 10 || (actions_action == 11 && tile_side == -1)) {
            Dictionary<int, int> tile_idx = get_moveable_idx(selected_entity.entity_move_range.GetValue(), selected_entity.tile.tile_x, selected_entity.tile.tile_y, true);
            int target_idx2 = get_idx(tile);
            if (tile_idx.ContainsKey(target_idx2)) {
                mark_to_clear();
                play_entity_turn(selected_entity, target_idx2, -1);
                booster_unselect();
                selected_entity.select(false);
                selected_entity = null;
                StartCoroutine(update_unit_buttons());
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Clicking the selected unit keeps it. Another unit becomes selected, with its action tiles
    /// marked only when it may act now; an empty tile clears the selection and returns false.
    /// </summary>
    bool tile_select(game_tile tile, int tile_side) {
        if (tile.tile_entity && tile.tile_entity == selected_entity) {
            return true;
        }
        if (selected_entity) {
            booster_unselect();
            selected_entity.select(false);
            selected_entity = null;
        }
        if (tile.tile_entity) {
            selected_entity = tile.tile_entity;
            booster_unselect();
            selected_entity.select(true);
            // A unit that already acted, or belongs to another player, shows only its own tile.
            if (!selected_entity.turn_used_this_round && selected_entity.player == players[current_player]) {
                mark_to_actions(selected_entity);
            } else {
                mark_to_clear(selected_entity);
            }
            StartCoroutine(update_unit_buttons());
            return true;
        } else {
            mark_to_clear();
            return false;
        }
    }

    /// <summary>
    /// Click order: booster target, then unit action, then selection; otherwise click marks are
    /// cancelled.
    /// </summary>
    void tile_clicked_wrapper(game_tile tile, int tile_side, bool tile_sound, bool tile_focus) {
        if (!tile) return;
        if (tile_focus) {
            cam.Focus(tile.transform.position, 0.5f, true, false);
        }
        if (tile_sound) {
            tile.click_sound();
        }
        // Focus and sound happen even when input is off.
        if (!interactive) return;
        if (tile_booster(tile, tile_side)) return;
        if (tile_action(tile, tile_side)) return;
        if (tile_select(tile, tile_side)) return;
        mark_to_click_cancel();
        StartCoroutine(update_unit_buttons());
    }

    //////////////////////
    /// event forwarding
    //////////////////////

    public void tile_clicked(Vector3 pos) {
        // The click side splits a tile along its diagonal: an offset of (0.2, 0, -0.1) gives 0.3 >
        // 0, side 1; (-0.3, 0, 0.1) gives side -1.
        if (!interactive) return;
        level_view(false);
        var tile = get_tile(pos);
        if (!tile) return;
        var offset = pos - tile.transform.position;
        int pos_side = offset.x - offset.z > 0 ? 1 : -1;
        tile_clicked_wrapper(tile, pos_side, true, false);
    }

    public void tile_clicked_start(Vector3 pos) {
        if (!interactive) return;
        var tile = get_tile(pos);
        if (!tile) return;
        var offset = pos - tile.transform.position;
        int pos_side = offset.x - offset.z > 0 ? 1 : -1;
        tile.mark_to_click_start(pos_side);
    }

    public void tile_clicked_cancel() {
        mark_to_click_cancel();
    }

    /////////////
    /// cache
    /////////////

    private void clear_cache() {
        // Called at every round and turn start.
        cache_calls.Clear();
    }

    private bool have_cache(string key) {
        if (cache_calls.ContainsKey(key)) return true;
        return false;
    }

    /// <summary>
    /// Overwrites an existing entry for the same key.
    /// </summary>
    private void save_cache(string key, object result) {
        if (cache_calls.ContainsKey(key)) {
            cache_calls[key] = result;
        } else {
            cache_calls.Add(key, result);
        }
    }

    /// <summary>
    /// Cached collections are copied on read and write, so callers may change what they receive, as
    /// get_missle_idx does, without changing the cache.
    /// </summary>
    private Dictionary<int, int> get_cache_dict_int_int(string key) {
        if (cache_calls.ContainsKey(key)) {
            return new Dictionary<int, int>((Dictionary<int, int>) cache_calls[key]);
        }
        return null;
    }

    private List<int> get_cache_list_int(string key) {
        if (cache_calls.ContainsKey(key)) {
            return new List<int>((List<int>) cache_calls[key]);
        }
        return null;
    }

    /// <summary>
    /// A missing key reads as false.
    /// </summary>
    private bool get_cache_bool(string key) {
        if (cache_calls.ContainsKey(key)) {
            if (!(bool) cache_calls[key]) return false;
            return true;
        }
        return false;
    }

    private Dictionary<int, int> set_cache(string key, Dictionary<int, int> result) {
        save_cache(key, result);
        return new Dictionary<int, int>(result);
    }

    private List<int> set_cache(string key, List<int> result) {
        save_cache(key, result);
        return new List<int>(result);
    }

    private bool set_cache(string key, bool result) {
        save_cache(key, result);
        if (result == false) return false;
        return true;
    }

    /////////////////////
    /// public features
    /////////////////////

    public game_tile get_closest_free_tile(int x, int y) {
        // Nearest free tile by Manhattan distance: no unit, no pickup and no move-blocking prop.
        // Ties go to the later index, and the start tile itself counts when free.
        game_tile tile_from = get_tile(x, y);
        game_tile tile_closest = null;
        //without object on it
        int tile_closest_distance = level_height * level_width;
        for (int i = 0; i < level_tiles.Length; i++) {
            game_tile tile_find = get_tile(i);
            if (tile_find.tile_entity) continue;
            if (tile_find.tile_pickup) continue;
            if (tile_find.tile_unit && tile_find.tile_unit.block_move) continue;
            int d = tile_distance(tile_find, tile_from);
            if (d > tile_closest_distance) continue;
            tile_closest_distance = d;
            tile_closest = tile_find;
        }
        return tile_closest;
    }

    /// <summary>
    /// A unit may not stop on a live pickup that another active player must take, unless its own
    /// rules also take it. Tiles without a live pickup are allowed, and a missing tile is not.
    /// </summary>
    bool allow_to_end_move_on_tile_idx(int idx, game_entity entity) {
        if (!entity) return true;
        var tile = get_tile(idx);
        if (!tile) return false;
        if (!tile.tile_pickup) return true;
        if (!tile.tile_pickup.alive) return true;
        foreach (var rule in entity.player.rules) {
            if (rule.pickup == tile.tile_pickup && rule.action == "take") return true;
        }
        foreach (var player in players) {
            if (player == entity.player) continue;
            if (!player.active) continue;
            foreach (var rule in player.rules) {
                if (rule.pickup == tile.tile_pickup && rule.action == "take") return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Finds the farthest reachable step toward a target. The path is planned ignoring units and
    /// reversed so it starts at the target; the first entry inside this turn's move range is
    /// returned, or -1 when none is.
    /// </summary>
    int get_closest_idx_to_target(int move_range, int from_tile_x, int from_tile_y, int to_tile_x, int to_tile_y) {
        List<int> paths = get_move_path_idx(level_width * level_height, from_tile_x, from_tile_y, to_tile_x, to_tile_y, false);
        paths.Reverse();
        var tile_idx = get_moveable_idx(move_range, from_tile_x, from_tile_y);
        foreach (var path in paths) {
            if (!tile_idx.ContainsKey(path)) continue;
            return path;
        }
        return -1;
    }

    /// <summary>
    /// Path from the start to the target as tile indexes, start excluded and target last. It walks
    /// back from the target through neighbours whose step count is one less, checking +x, -x, +y,
    /// -y in that order. Example: a target 3 steps away gives [step 1, step 2, target].
    /// </summary>
    List<int> get_move_path_idx(int move_range, int from_tile_x, int from_tile_y, int to_tile_x, int to_tile_y, bool entites_is_blocking = true) {
        string cache_key = "get_move_path_idx";
        cache_key += "_" + move_range.ToString();
        cache_key += "_" + from_tile_x.ToString();
        cache_key += "_" + from_tile_y.ToString();
        cache_key += "_" + to_tile_x.ToString();
        cache_key += "_" + to_tile_y.ToString();
        cache_key += "_" + entites_is_blocking.ToString();
        if (have_cache(cache_key)) return get_cache_list_int(cache_key);
        List<int> list = new List<int>();
        var move_tiles = get_moveable_idx(move_range, from_tile_x, from_tile_y, entites_is_blocking);
        int target_idx = get_idx(to_tile_x, to_tile_y);
        // An unreachable target, or the start itself, gives an empty path.
        if (!move_tiles.ContainsKey(target_idx)) return set_cache(cache_key, list);
        if (move_tiles[target_idx] < 1) return set_cache(cache_key, list);
        list.Add(target_idx);
        game_tile current_tile = get_tile(target_idx);
        List<int> list_around = new List<int>();
        // Steps d - 1 down to 1 are found backward from a target d steps away.
        for (int i = move_tiles[target_idx] - 1; i > 0; i--) {
            list_around.Clear();
            list_around.Add(get_idx(current_tile.tile_x + 1, current_tile.tile_y));
            list_around.Add(get_idx(current_tile.tile_x - 1, current_tile.tile_y));
            list_around.Add(get_idx(current_tile.tile_x, current_tile.tile_y + 1));
            list_around.Add(get_idx(current_tile.tile_x, current_tile.tile_y - 1));
            foreach (var around in list_around) {
                if (around < 0) continue;
                if (list.Contains(around)) continue;
                if (!move_tiles.ContainsKey(around)) continue;
                if (move_tiles[around] != i) continue;
                current_tile = get_tile(around);
                list.Add(around);
                break;
            }
        }
        list.Reverse();
        return set_cache(cache_key, list);
    }

    /// <summary>
    /// Breadth-first reach up to move_range: maps each reachable tile to its step count, the start
    /// excluded. Move-blocking props, and units when entites_is_blocking, stop both standing and
    /// passing. Example: range 2 on an open field gives 4 tiles at 1 and 8 at 2.
    /// </summary>
    Dictionary<int, int> get_moveable_idx(int move_range, int tile_x, int tile_y, bool entites_is_blocking = true) {
        string cache_key = "get_moveable_idx";
        cache_key += "_" + move_range.ToString();
        cache_key += "_" + tile_x.ToString();
        cache_key += "_" + tile_y.ToString();
        cache_key += "_" + entites_is_blocking.ToString();
        if (have_cache(cache_key)) return get_cache_dict_int_int(cache_key);
        Dictionary<int, int> dict = new Dictionary<int, int>();
        if (move_range < 1) return set_cache(cache_key, dict);
        List<int> current = new List<int>();
        int start = get_idx(tile_x, tile_y);
        current.Add(start);
        List<int> new_ones = new List<int>();
        // Ring i holds tiles i steps away; expansion stops at move_range or when no new tile
        // appears.
        for (int i = 0; i <= move_range; i++) {
            new_ones.Clear();
            foreach (int idx in current) {
                game_tile t = get_tile(idx);
                if (t == null) continue;
                if (dict.ContainsKey(idx)) continue;
                // Blocked tiles are neither recorded nor expanded; the start is never blocked.
                if (idx != start && t.tile_entity && entites_is_blocking) continue;
                if (idx != start && (t.tile_unit && t.tile_unit.block_move)) continue;
                if (idx != start) dict.Add(idx, i);
                if (i != move_range) {
                    new_ones.Add(get_idx(t.tile_x + 1, t.tile_y));
                    new_ones.Add(get_idx(t.tile_x - 1, t.tile_y));
                    new_ones.Add(get_idx(t.tile_x, t.tile_y + 1));
                    new_ones.Add(get_idx(t.tile_x, t.tile_y - 1));
                }
            }
            current.Clear();
            foreach (int n in new_ones) {
                if (n < 0) continue;
                if (dict.ContainsKey(n)) continue;
                current.Add(n);
            }
            if (current.Count < 1) break;
        }
        return set_cache(cache_key, dict);
    }

    /// <summary>
    /// Missile targets: for each launch tile (the unit's own at 0 steps plus the reachable ones),
    /// tiles within max_range on each axis of it whose distance from the unit is at least min_range
    /// and at most max_range plus the steps to that launch tile. No line of sight is checked. The
    /// value is the launch tile to move to, or -1 when the fewest-step launch is the unit's own
    /// tile.
    /// </summary>
    Dictionary<int, int> get_missle_idx(int move_range, int tile_x, int tile_y, int min_range, int max_range) {
        Dictionary<int, int> result = new Dictionary<int, int>();
        Dictionary<int, int> result_move = new Dictionary<int, int>();

        Dictionary<int, int> moveables = get_moveable_idx(move_range, tile_x, tile_y);
        // The own tile is added at 0 steps; this does not touch the cache, since get_moveable_idx
        // returns a copy.
        moveables.Add(get_idx(tile_x, tile_y), 0);
        foreach (KeyValuePair<int, int> kv1 in moveables) {
            game_tile m_tile = get_tile(kv1.Key);
            if (!m_tile) continue;
            for (int i = m_tile.tile_x - max_range; i <= m_tile.tile_x + max_range; i++) {
                for (int j = m_tile.tile_y - max_range; j <= m_tile.tile_y + max_range; j++) {
                    if (i == tile_x && j == tile_y) continue;
                    int i_idx = get_idx(i, j);
                    game_tile i_tile = get_tile(i, j);
                    if (i_tile == null) continue;
                    int distance = System.Math.Abs(tile_x - i_tile.tile_x) + System.Math.Abs(tile_y - i_tile.tile_y);
                    if (distance < min_range || distance > max_range + kv1.Value) continue;
                    if (result.ContainsKey(i_idx)) {
                        if (result[i_idx] > kv1.Value) {
                            result[i_idx] = kv1.Value;
                            result_move[i_idx] = kv1.Value > 0 ? kv1.Key : -1;
                        }
                    } else {
                        result.Add(i_idx, kv1.Value);
                        result_move.Add(i_idx, kv1.Value > 0 ? kv1.Key : -1);
                    }
                }
            }
        }

        return result_move;
    }

    /// <summary>
    /// Bullet and melee targets: from each launch tile, rays go toward every tile exactly max_range
    /// away and are sampled at whole-unit steps. The first tile with a unit or a bullet-blocking
    /// prop becomes a target. Values are a launch tile or -1, as for missiles.
    /// </summary>
    Dictionary<int, int> get_bullet_idx(int move_range, int tile_x, int tile_y, int max_range) {

        Dictionary<int, int> result = new Dictionary<int, int>();
        Dictionary<int, int> result_move = new Dictionary<int, int>();
        if (max_range < 1) return result_move;

        Dictionary<int, int> moveables = get_moveable_idx(move_range, tile_x, tile_y);
        moveables.Add(get_idx(tile_x, tile_y), 0);
        foreach (KeyValuePair<int, int> kv1 in moveables) {

            game_tile m_tile = get_tile(kv1.Key);
            for (int i = m_tile.tile_x - max_range; i <= m_tile.tile_x + max_range; i++) {
                for (int j = m_tile.tile_y - max_range; j <= m_tile.tile_y + max_range; j++) {
                    // Ring points beyond a grid edge are skipped only when the unit's own tile
                    // lies on that edge.
                    if (i < 0 && tile_x == 0) continue;
                    if (i >= level_width && tile_x == level_width - 1) continue;
                    if (j < 0 && tile_y == 0) continue;
                    if (j >= level_height && tile_y == level_height - 1) continue;
                    if (System.Math.Abs(m_tile.tile_x - i) + System.Math.Abs(m_tile.tile_y - j) != max_range) continue;
                    Vector3 direction = (tile_to_world(i, j) - m_tile._position).normalized;
                    int target_idx = get_idx(i, j);
                    int target_idx_end = -1;
                    bool target_blocked = false;
                    // Sample positions are mapped to tiles by rounding; the launch tile itself is
                    // passed over.
                    for (float k = 0f; k <= max_range; k++) {
                        Vector3 at_pos = m_tile._position + direction * k;
                        game_tile at_tile = get_tile(at_pos);
                        if (!at_tile) continue;
                        if (at_tile == m_tile) continue;
                        target_idx_end = get_idx(at_tile.tile_x, at_tile.tile_y);
                        if (at_tile.tile_entity) target_blocked = true;
                        if (at_tile.tile_unit && at_tile.tile_unit.block_bullet) target_blocked = true;
                        if (target_blocked) {
                            target_idx = target_idx_end;
                            break;
                        }
                    }
                    // A ray that meets nothing gives no target, so empty tiles are never bullet
                    // targets.
                    if (!target_blocked) continue;
                    if (target_idx < 0 && target_idx_end > -1) target_idx = target_idx_end;
                    if (target_idx < 0) continue;
                    if (result.ContainsKey(target_idx)) {
                        if (result[target_idx] > kv1.Value) {
                            result[target_idx] = kv1.Value;
                            result_move[target_idx] = kv1.Value > 0 ? kv1.Key : -1;
                        }
                    } else {
                        result.Add(target_idx, kv1.Value);
                        result_move.Add(target_idx, kv1.Value > 0 ? kv1.Key : -1);
                    }
                }
            }
        }

        return result_move;
    }

    /// <summary>
    /// Weapon reach by type, cached. max_range below 1, "none" and unknown types give no targets.
    /// </summary>
    Dictionary<int, int> get_weapon_idx(string weapon_type, int move_range, int tile_x, int tile_y, int min_range, int max_range) {
        string cache_key = "get_weapon_idx";
        cache_key += "_" + weapon_type.ToString();
        cache_key += "_" + move_range.ToString();
        cache_key += "_" + tile_x.ToString();
        cache_key += "_" + tile_y.ToString();
        cache_key += "_" + min_range.ToString();
        cache_key += "_" + max_range.ToString();
        if (have_cache(cache_key)) return get_cache_dict_int_int(cache_key);
        if (max_range < 1) return set_cache(cache_key, new Dictionary<int, int>());
        switch (weapon_type) {
            case "missile":
                return set_cache(cache_key, get_missle_idx(move_range, tile_x, tile_y, min_range, max_range));
            case "melee":
            case "bullet":
                return set_cache(cache_key, get_bullet_idx(move_range, tile_x, tile_y, max_range));
            case "none":
            default:
                return set_cache(cache_key, new Dictionary<int, int>());
        }
    }

    /// <summary>
    /// Allowed booster tiles by select type: all tiles; tiles with an alive unit; free tiles; or
    /// the free tiles nearest to an alive unit of the given team, all ties included. Example: free
    /// tiles at distances 1, 1 and 2 return the two at 1. Values are 0 except in the last case,
    /// where they hold that distance.
    /// </summary>
    public Dictionary<int, int> get_booster_idx(int select_type, int team) {
        Dictionary<int, int> result = new Dictionary<int, int>();
        if (select_type == (int) game_booster.select_type.all_grids) {
            for (int x = 0; x < level_tiles.Length; x++) {
                result.Add(x, 0);
            }
            return result;
        } else if (select_type == (int) game_booster.select_type.only_with_entity) {
            for (int x = 0; x < level_tiles.Length; x++) {
                game_tile maybe_tile = get_tile(x);
                if (maybe_tile.tile_entity && maybe_tile.tile_entity.alive) {
                    result.Add(x, 0);
                }
            }
            return result;
        } else if (select_type == (int) game_booster.select_type.only_without_entity) {
            for (int x = 0; x < level_tiles.Length; x++) {
                game_tile maybe_tile = get_tile(x);
                if (maybe_tile.tile_entity && maybe_tile.tile_entity.alive) continue;
                if (maybe_tile.tile_pickup && maybe_tile.tile_pickup.alive) continue;
                if (maybe_tile.tile_unit && maybe_tile.tile_unit.block_move) continue;
                result.Add(x, 0);
            }
            return result;
        } else if (select_type == (int) game_booster.select_type.only_closest_to_enemy) {
            List<KeyValuePair<int, int>> closest = new List<KeyValuePair<int, int>>();
            for (int x = 0; x < level_tiles.Length; x++) {
                game_tile maybe_tile = get_tile(x);
                if (maybe_tile.tile_entity && maybe_tile.tile_entity.alive) continue;
                if (maybe_tile.tile_pickup && maybe_tile.tile_pickup.alive) continue;
                if (maybe_tile.tile_unit && maybe_tile.tile_unit.block_move) continue;
                int closest_to_entity = level_width * level_height;
                foreach (var entity in level_entities) {
                    if (entity.team != team) continue;
                    if (!entity.alive) continue;
                    int distance = tile_distance(entity.tile, maybe_tile);
                    if (distance >= closest_to_entity) continue;
                    closest_to_entity = distance;
                }
                closest.Add(new KeyValuePair<int, int>(x, closest_to_entity));
            }
            // Ascending distance, so the loop below keeps the leading run of equal distances.
            closest.Sort(delegate(KeyValuePair<int, int> p1, KeyValuePair<int, int> p2) { return p1.Value.CompareTo(p2.Value); });
            int winner_distance = -1;
            foreach (var kv in closest) {
                if (winner_distance == -1) {
                    winner_distance = kv.Value;
                }
                if (winner_distance != kv.Value) break;
                result.Add(kv.Key, kv.Value);
            }
            return result;
        }
        return result;
    }

    /// <summary>
    /// Combines weapon and move reach into action codes: 1 attack, 10 move, 11 both, and 101 for an
    /// attack-only tile holding a unit. Move tiles the unit may not end on are left out.
    /// </summary>
    Dictionary<int, int> get_action_idx(game_entity entity, int move_range, int tile_x, int tile_y, string weapon_type, int attack_range, int min_range, int max_range) {
        Dictionary<int, int> intermediate = new Dictionary<int, int>();

        Dictionary<int, int> atk_result = get_weapon_idx(weapon_type, attack_range, tile_x, tile_y, min_range, max_range);
        foreach (KeyValuePair<int, int> kv_atk in atk_result) {
            intermediate.Add(kv_atk.Key, 1);
        }

        Dictionary<int, int> mov_result = get_moveable_idx(move_range, tile_x, tile_y);
        foreach (KeyValuePair<int, int> kv_mov in mov_result) {
            if (!allow_to_end_move_on_tile_idx(kv_mov.Key, entity)) continue;
            if (intermediate.ContainsKey(kv_mov.Key)) {
                intermediate[kv_mov.Key] = 11;
            } else {
                intermediate.Add(kv_mov.Key, 10);
            }
        }

        Dictionary<int, int> result = new Dictionary<int, int>();
        foreach (KeyValuePair<int, int> kv in intermediate) {
            result.Add(kv.Key, kv.Value);
            // Only attack-only tiles are upgraded to 101; a tile that is also movable stays 11.
            if (kv.Value == 1) {
                var tile = get_tile(kv.Key);
                if (tile && tile.tile_entity) {
                    result[kv.Key] = 101;
                }
            }
        }
        return result;
    }

    void mark_to_click_cancel() {
        for (var i = 0; i < level_tiles.Length; i++) {
            var t = get_tile(i);
            t.mark_to_click_cancel();
        }
    }

    /// <summary>
    /// Clears all marks and selections, except the given unit's tile, which stays marked and
    /// blinking.
    /// </summary>
    void mark_to_clear(game_entity entity = null) {
        int entity_idx = -1;
        if (entity) {
            entity_idx = get_idx(entity.tile);
        }
        for (int i = 0; i < level_tiles.Length; i++) {
            game_tile t = get_tile(i);
            if (i == entity_idx) {
                t.mark(false, 0, true);
                t.blink();
            } else {
                if (t.tile_entity) t.tile_entity.select(false);
                t.unmark();
            }
        }
    }

    /// <summary>
    /// Marks the unit's reach: the first flag marks movable tiles (codes 10 and 11), the second
    /// passes the weapon value on attack codes, and the third marks tiles holding a unit. Units
    /// inside reach are highlighted.
    /// </summary>
    void mark_to_actions(game_entity entity) {
        int entity_tile_x = entity.tile.tile_x;
        int entity_tile_y = entity.tile.tile_y;
        int entity_move_range = entity.entity_move_range.GetValue();
        int entity_weapon_range_min = entity.entity_weapon_range_min.GetValue();
        int entity_weapon_range_max = entity.entity_weapon_range_max.GetValue();
        int entity_weapon_move_range = entity.entity_move_range_with_weapon.GetValue();
        string entity_weapon_type = entity.entity_weapon_type.GetValue();
        Dictionary<int, int> actions = get_action_idx(entity, entity_move_range, entity_tile_x, entity_tile_y, entity_weapon_type, entity_weapon_move_range, entity_weapon_range_min, entity_weapon_range_max);
        int entity_idx = get_idx(entity_tile_x, entity_tile_y);
        game_tile entity_idx_tile = get_tile(entity_idx);
        entity_idx_tile.mark(false, 0, true);
        entity_idx_tile.blink();

        // Weapon value: -1 for damage, 1 for heal, 0 for any other mode.
        int local_value = 0;
        if (entity.entity_weapon_mode == "damage") {
            local_value = -1;
        } else if (entity.entity_weapon_mode == "heal") {
            local_value = 1;
        }

        for (int i = 0; i < level_tiles.Length; i++) {
            if (i != entity_idx) {
                game_tile t = get_tile(i);
                if (actions.ContainsKey(i)) {
                    t.mark(actions[i] == 10 || actions[i] == 11, actions[i] == 1 || actions[i] == 11 || actions[i] == 101 ? local_value : 0, actions[i] == 101 ? true : false);
                    if (t.tile_entity) {
                        t.tile_entity.select(true);
                    }
                } else {
                    t.unmark();
                    if (t.tile_entity) {
                        t.tile_entity.select(false);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Closes every booster button. With cancel true, the chosen booster is also told to cancel;
    /// marks are cleared only when a booster was chosen.
    /// </summary>
    public void booster_unselect(bool cancel = true) {
        if (selected_booster) {
            if (cancel) selected_booster.cancel();
            mark_to_clear(null);
            StartCoroutine(update_unit_buttons());
        }
        selected_booster = null;
        foreach (var booster in boosters) {
            booster.button_close();
            booster.unselect();
        }
    }

    /// <summary>
    /// Chooses a booster when input is on and there is a current player. It deselects the unit,
    /// marks the allowed tiles with value -9 and highlights the units on them.
    /// </summary>
    public void booster_select(game_booster booster) {
        booster_unselect(false);
        if (!interactive) return;
        var player = GetCurrentPlayer();
        if (player == null) return;
        booster.select();
        selected_booster = booster;
        if (selected_entity) {
            selected_entity.select(false);
        }
        selected_entity = null;
        StartCoroutine(update_unit_buttons());
        Dictionary<int, int> grids = get_booster_idx(booster.tile_select, player.team);
        for (int i = 0; i < level_tiles.Length; i++) {
            game_tile tile = get_tile(i);
            if (grids.ContainsKey(i)) {
                tile.mark(false, -9, false);
                if (tile.tile_entity) tile.tile_entity.select(true);
            } else {
                tile.unmark();
                if (tile.tile_entity) tile.tile_entity.select(false);
            }
        }
    }
}
