/*
 * Records, replays and serializes a match as an ordered list of game_log entries. Local actions
 * enter through add(player, ...), which stores each entry and sends it. Remote entries arrive as
 * JSON through add(string), load_all or load_remote_log. play walks the shared history with two
 * independent pointers: a pre-game pass runs only the setup actions in pre_game_actions and marks
 * them done, and the normal pass runs one remaining entry per call. execute routes each entry by
 * action name to the matching level method, and save_all writes the meta and every entry back out.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using Boomlagoon.JSON;

public class game_log {
	public string action = "";
	public string created = "";
	public string by = "";
	public int team;
	public decimal force = 0.00M;
	public int source;
	public int target;
	public bool done;
	public string text = "";
	
	/// <summary>
	/// Both serializers escape text with helper.json_escape, which add(string) undoes. done is left
	/// out of both, so reloaded entries start not done. force is cast to double here, while
	/// toJsonString keeps the decimal.
	/// </summary>
	public JSONObject toJsonObject() {
		return new JSONObject() {
			{ "action", action },
			{ "created", created },
			{ "by", by },
			{ "team", team },
			{ "source", source },
			{ "target", target },
			{ "force", (double) force },
			{ "text", helper.json_escape(text) },
		};
	}

	public string toJsonString() {
		
		Hashtable json = new Hashtable() {
			{ "action", action },
			{ "created", created },
			{ "by", by },
			{ "team", team },
			{ "source", source },
			{ "target", target },
			{ "force", force },
			{ "text", helper.json_escape(text) },
		};

		return helper.json_encode(json);
	}
}

public class game_log_manager : MonoBehaviour {
	public game_level level;
	private List<game_log> history;
	private List<string> pre_game_actions;
	/// <summary>
	/// Positions in history for the normal and pre-game passes; clear resets both along with the
	/// list.
	/// </summary>
	private int log_pointer;
	private int pre_game_pointer;

	private int meta_level_id;
	private string meta_level_type = "";
	private int meta_bundle_version;

	public game_log_manager() {
		history = new List<game_log>();
		
		// The pre-game pass executes only these actions; every other action waits for the normal
		// pass.
		pre_game_actions = new List<string>() {
			"player.hero",
			"player.lose",
			"player.win",
			"player.round",
			"player.random",
			"player.userimage",
			"player.username",
			"player.ai",
			"player.left",
			"player.alive",
			"player.ready",
		};
	}

	public void clear() {
		history = new List<game_log>();

		log_pointer = 0;
		pre_game_pointer = 0;
	}

	public void meta(int _level_id, string _level_type, int _bundle_version) {
		meta_level_id = _level_id;
		meta_level_type = _level_type;
		meta_bundle_version = _bundle_version;
	}

	/// <summary>
	/// Parses one JSON entry and ignores empty or unparseable input. When remove_own_logs is true,
	/// an entry whose by equals this user's token is dropped, because add(player, ...) already
	/// stored it locally.
	/// </summary>
	public void add(string str, bool remove_own_logs = true) {
		if (string.IsNullOrEmpty(str))
			return;	

		JSONObject json = JSONObject.Parse(str);

		if (json == null)
			return;

		string text = helper.json_string(json, "text");

		text = helper.json_unescape(text);

		game_log log = new game_log() {
			created = helper.json_string(json, "created"),
			by = helper.json_string(json, "by"),
			team = helper.json_int(json, "team"),
			action = helper.json_string(json, "action"),
			force = helper.json_decimal(json, "force"),
			source = helper.json_int(json, "source"),
			target = helper.json_int(json, "target"),
			text = text
		};

		if (remove_own_logs && log.by == vars.usertoken())
			return;

		Debug.Log("remote log add - " + log.action + " / " + str);

		history.Add(log);
	}

	public void add(game_player player, string action, int source, int target, string text = "") {
		
		game_log log = new game_log() {
			created = vars.servertime(),
			by = vars.usertoken(),
			team = (player != null) ? player.team : 0,
			action = action,
			force = Math.Round((decimal) UnityEngine.Random.Range(0, 101) / 100, 2), 
			source = source,
			target = target,
			text = text
		};

		history.Add(log);

		level.battle.send_log(log.toJsonObject().ToString());
	}

	private void execute(game_log log) {
		string action = log.action;
		
		// Unknown actions are ignored, and player.alive is accepted but does nothing.
		switch (action) {
			case "player.ai": {
				level.log_player_ai(log);
				break;
			}

			case "player.alive": {
				break;
			}

			case "player.hero": {
				level.log_level_hero(log);
				break;
			}

			case "player.lose": {
				level.log_player_lose(log);
				break;
			}

			case "player.win": {
				level.log_player_win(log);
				break;
			}

			case "player.random": {
				level.log_player_random(log);
				break;
			}

			case "player.username": {
				level.log_player_username(log);
				break;
			}

			case "player.userimage": {
				level.log_player_userimage(log);
				break;
			}

			case "player.left": {
				level.log_player_left(log);
				break;
			}

			case "player.ready": {
				level.log_player_ready(log);
				break;
			}

			case "entity.chat": {
				level.log_entity_chat(log);
				break;
			}

			case "entity.move": {
				level.log_entity_move(log);
				break;
			}

			case "entity.skip": {
				level.log_entity_skip(log);
				break;
			}

			case "entity.weapon": {
				level.log_entity_weapon(log);
				break;
			}

			case "booster": {
				level.log_booster(log);
				break;
			}
		}
	}

	/// <summary>
	/// Returns false only once its pointer has reached the end of history. The pre-game mode
	/// advances to the end in one call and executes only the listed actions. The normal mode
	/// executes the next entry not yet done, recursing past entries the pre-game pass already ran.
	/// Example: with history [player.hero, entity.move], play(true) runs the hero entry, then
	/// play(false) skips it and runs the move.
	/// </summary>
	public bool play(bool pre_game) {

		game_log log = null;

		if (pre_game) {
			if (pre_game_pointer >= history.Count)
				return false;

			while (true) {
				if (pre_game_pointer >= history.Count)
					break;
				
				log = history[pre_game_pointer];
				pre_game_pointer++;

				if (pre_game_actions.Contains(log.action)) {
					log.done = true;
					execute(log);
				}
			}
		}

		if (!pre_game) {

			if (log_pointer >= history.Count)
				return false;

			log = history[log_pointer];

			log_pointer++;

			if (log.done)
				return play(pre_game);

			log.done = true;

			execute(log);
		}

		return true;
	}

    /// <summary>
    /// Coroutine that replays a log file row by row. All players are first marked human, and an
    /// empty download goes straight to play(true). Because add_all stays false, the loop waits for
    /// a Space press before each row. Each non-blank row is unpacked and added with remove_own_logs
    /// false. play(true) then runs only the setup actions, leaving the rest for play(false).
    /// </summary>
    public IEnumerator load_remote_log(string level_log_filename) {
        Debug.Log(level_log_filename);

        bool add_all = false;

		foreach (game_player player in level.players) {
			player.human = true;
		}

        using (UnityWebRequest www = UnityWebRequest.Get(level_log_filename)) {
            yield return www.SendWebRequest();

            string level_log_txt = www.downloadHandler.text;

			if (string.IsNullOrEmpty(level_log_txt)) {
				play(true);
				yield break;
			}

            string[] rows = level_log_txt.Split(new[] {'\n'});

			if (rows.Length < 1) {
				play(true);
				yield break;
			}

			for (int i = 0; i < rows.Length; i++) {
				
				Debug.Log((i + 1) + "/" + rows.Length);

				if (!add_all)
                	while (!Input.GetKeyDown(KeyCode.Space))
                	    yield return 0;

				string row = rows[i].Trim();

				if (string.IsNullOrEmpty(row))
					continue;

				row = helper.unpackdata(row);

				if (string.IsNullOrEmpty(row))
					continue;

				add(row, false);

				yield return 0;
			}

			play(true);
        }
        yield break;
    }

	/// <summary>
	/// Requires a "meta" object, whose fields replace the stored meta, and a "rows" array of packed
	/// strings. Each row is unpacked and added with own entries dropped. The existing history is
	/// not cleared first.
	/// </summary>
	public void load_all(string str) {

		if (string.IsNullOrEmpty(str))
			return;

		JSONObject json = JSONObject.Parse(str);

		if (json == null)
			return;

		if (!json.ContainsKey("meta"))
			return;

		JSONObject meta = json["meta"].Obj;

		meta_level_id = helper.json_int(meta, "level_id");
		meta_level_type = helper.json_string(meta, "level_type");
		meta_bundle_version = helper.json_int(meta, "bundle_version");

		if (!json.ContainsKey("rows"))
			return;

		JSONArray rows = json.GetArray("rows");

		for (int i = 0; i < rows.Length; i++) {
			string row = rows[i].Str;

			if (string.IsNullOrEmpty(row))
				continue;

			row = helper.unpackdata(row);

			add(row);
		}
	}

	/// <summary>
	/// With packed true, each entry is stored as a packdata string, the form load_all reads. With
	/// packed false, plain JSON objects are embedded.
	/// </summary>
	public string save_all(bool packed = true) {

		JSONObject json = new JSONObject();
		JSONObject meta = new JSONObject();

		meta.Add("level_id", meta_level_id);
		meta.Add("level_type", meta_level_type);
		meta.Add("bundle_version", meta_bundle_version);

		json.Add("meta", meta);

		JSONArray rows = new JSONArray();

		foreach (game_log log in history) {
			
			if (packed) {
				JSONValue row = new JSONValue(helper.packdata(log.toJsonString()));
				rows.Add(row);
			} else {
				rows.Add(log.toJsonObject());
			}
		}

		json.Add("rows", rows);
		
		return json.ToString();
	}
}
