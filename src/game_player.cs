using System;
using System.Collections;
using System.Collections.Generic;
using Boomlagoon.JSON;
using UnityEngine;


/// <summary>
/// One side in a level. It owns its entities, mission rules, booster stock and the level, round and
/// turn clocks. A negative seconds_per_* value means that clock has no limit.
/// </summary>
public class game_player
{
	// static info
	public string title = "";
	public int round_order = -1;
	public bool active = true;
	public int team = 0;
	public bool local = false;
	public game_level level;
	public bool human = false;
	public List<game_entity> entities = new List<game_entity>();
	public List<game_player> enemies = new List<game_player>();
	public List<game_player> friends = new List<game_player>();
	public int turns_per_round = 1;

	// rounds and turns
	public int current_round = 0;
	public int current_turn = 0;
	public bool ready;
	float level_start;
	float round_start;
	float turn_start;
	Vector3 round_start_position = new Vector3(0f, 0f, 0f);
	bool clock_turn_active;
	float clock_turn_stopped;
	bool clock_round_active;
	float clock_round_stopped;
	bool clock_level_active;
	float clock_level_stopped;
	float time_pass_not_in_player_round;
	float clock_level_time_sub;
	/// <summary>
	/// -1 disables the clock. start_round and start_turn only activate a clock whose limit is zero
	/// or more.
	/// </summary>
	public float seconds_per_level = -1;
	public float seconds_per_round = -1;
	public float seconds_per_turn = -1;

	// mission rules
	public bool need_to_kill_all_enemies = true;
	public List<game_player_rule> rules = new List<game_player_rule>();

	// boosters
	public Dictionary<string, int> boosters = new Dictionary<string, int>();
	/// <summary>
	/// Chance from 0 to 1 that use_booster spends a booster on one call. A value of 0.25 lets
	/// roughly one call in four through.
	/// </summary>
	public float ai_boosters_pre; // probability of using boosters for AI


//' #########################################################
//' <summary>
//' Loads the boosters.
//' </summary>
//'
//' <param name="json_boosters">
//' Json object.
//' </param>

	public void load_boosters(JSONObject json_boosters)
	{
		// Stock is replaced, not merged, so a null object leaves the player with no boosters.
		boosters = new Dictionary<string, int>();
		if (json_boosters == null) {return;}

		IEnumerator<KeyValuePair<string, JSONValue>> en = json_boosters.GetEnumerator();
		while (en.MoveNext())
		{
			string booster_id = en.Current.Key;
			// The JSON number is truncated to int, so 2.9 becomes 2 and 0.5 becomes 0, which the
			// next check drops.
			int amount = (int)en.Current.Value.Number;
			if (amount < 1) {continue;}
			// The "hero" entry is never stocked, so use_booster can never pick it.
			if (booster_id == "hero") {continue;}
			if (boosters.ContainsKey(booster_id)) {
				boosters[booster_id] = amount;
			}
			else {
				boosters.Add(booster_id, amount);
			}
		}
	}//end load_boosters

//' #########################################################
//' <summary>
//' Use a booster.
//' </summary>

	public string use_booster()
	{
		// A booster id comes back only for a local, non-human, non-neutral player with stock.
		// Every other call yields null.
		if (human) {return null;}
		if (!local) {return null;} // only game host can auhorize boosters use
		if (team == 0) {return null;} // for now neutral players can not use boosters
		if (boosters.Count < 1) {return null;}

		// AI random booster use
		if (UnityEngine.Random.Range(0f, 1f) > ai_boosters_pre) {return null;}

		List<string> list = new List<string>(this.boosters.Keys);
		int i_rnd = UnityEngine.Random.Range(0, list.Count);
		string booster_id = list[i_rnd];
		if (!this.boosters.ContainsKey(booster_id)) {
			return null; // booster is not available
		}
		if (this.boosters[booster_id] < 1) {
			this.boosters.Remove(booster_id);
			return null; // there's no more booster on stock
		}
		// Spends one unit and drops the key at zero, so the key list in later calls holds only
		// boosters that can still be used.
		this.boosters[booster_id] -= 1;
		if (this.boosters[booster_id] < 1) {
			this.boosters.Remove(booster_id);
		}
		return booster_id;
	}//end use_booster


//' #########################################################
//' <summary>
//' Is this pickup on list of this player rules to take?
//' </summary>
//'
//' <param name="pickup">
//' Game instance of pickup object.
//' </param>
//'
//' <return>
//' True if this player has a rule to take it.
//' </return>

	public bool is_take_rule(game_pickup pickup)
	{
		if (!pickup) {return false;}
		foreach(game_player_rule rule in this.rules) {
			if (rule.pickup != pickup) {continue;}
			if (rule.action != "take") {continue;}
			return true;
		}
		return false;
	}//end is_take_rule


//' #########################################################
//' <summary>
//' Is this entity on list of this player rules to kill?
//' </summary>
//'
//' <param name="entity">
//' Game instance of this entity.
//' </param>
//'
//' <return>
//' True if this player has a rule to kill this entity.
//' </return>

	public bool is_kill_rule(game_entity entity)
	{
		if (!entity) {return false;}
		foreach(game_player_rule rule in this.rules) {
			// Rules point at entities by map id, so the lookup goes through the level on every
			// call instead of holding the entity.
			if (this.level.get_entity_by_map_id(rule.entity_map_id) != entity) {continue;}
			if (rule.action != "kill") {continue;}
			return true;
		}

		return false;
	}//end is_kill_rule


//' #########################################################
//' <summary>
//' Is this entity on list of this player rules to protect?
//' </summary>
//'
//' <param name="entity">
//' Game instance of this entity.
//' </param>
//'
//' <return>
//' True if this player has a rule to protect this entity.
//' </return>

	public bool is_protect_rule(game_entity entity)
	{
		if (!entity) {return false;}
		foreach(game_player_rule rule in this.rules) {
			if (this.level.get_entity_by_map_id(rule.entity_map_id) != entity) {continue;}
			if (rule.action != "protect") {continue;}
			return true;
		}

		return false;
	}//end is_protect_rule

//' #########################################################
//' <summary>
//' Assign rules for this team.
//' </summary>
//'
//' <param name="level_rules">
//' Array of rules taken from level info data.
//' </param>

	public void AssignRules(List<Hashtable> level_rules)
	{
		// Both outputs are rebuilt on each call. need_to_kill_all_enemies stays true only when
		// this team has no kill, rescue or take rule; protect rules alone keep the kill-all
		// condition.
		need_to_kill_all_enemies = true;
		rules = new List<game_player_rule>();
		foreach(Hashtable rule_hash in level_rules) {
			// The casts unbox, so "team" and "entity_map_id" must hold boxed ints; another numeric
			// type throws InvalidCastException.
			if (this.team != (int)rule_hash["team"]) {continue;}

			game_player_rule rule = new game_player_rule();
			rule.level = this.level;
			rule.action = (string)rule_hash["action"];
			if (rule.action == "kill") {
				rule.entity_map_id = (int)rule_hash["entity_map_id"];
				need_to_kill_all_enemies = false;
			}
			if (rule.action == "protect") {
				rule.entity_map_id = (int)rule_hash["entity_map_id"];
			}
			if (rule.action == "rescue") {
				rule.entity_map_id = (int)rule_hash["entity_map_id"];
				need_to_kill_all_enemies = false;
			}
			if (rule.action == "take") {
				rule.pickup = (game_pickup)rule_hash["pickup"];
				need_to_kill_all_enemies = false;
			}
			// A rule with an unrecognized action is still kept, with no target, and the mission
			// checks pass over it.
			rules.Add(rule);
		}
	}//end AssignRules

//' #########################################################
//' <summary>
//' Have alive enemies?
//' </summary>
//'
//' <return>
//' True if there's at least 1 enemy alive or rescued (an escaped unit is still in play).
//' </return>

	public bool haveAliveEnemies()
	{
		foreach(game_player enemy in this.enemies) {
			if (!enemy.active) {continue;}
			if (enemy.total_alive_or_rescued_entites() > 0) {return true;}
		}
		return false;
	}//end haveAliveEnemies

//' #########################################################
//' <summary>
//' Have mission completed?
//' </summary>
//'
//' <return>
//' True if mission is completed.
//' </return>

	public bool isMissionCompleted()
	{
		// Besides answering, this sets rule.completed on the rules it passes. A protect rule
		// counts as completed only once its entity is rescued, yet a living unrescued one does not
		// block the mission.
		game_entity entity;

		// all enemies need to be dead
		if (need_to_kill_all_enemies && haveAliveEnemies()) {
			return false;
		}

		foreach(game_player_rule rule in this.rules) {
			switch (rule.action) {
				case "kill":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					// A rescued target has escaped, so it blocks a kill rule as much as a living
					// one.
					if (entity.alive || entity.rescued) {return false;}
					rule.completed = true;
					break;
				case "protect":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return false;}
					if (entity.rescued) {rule.completed = true;}
					break;
				case "rescue":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.rescued) {return false;}
					rule.completed = true;
					break;
				case "take":
					if (rule.pickup.picked_by_player == null) {return false;}
					if (rule.pickup.picked_by_player.team != team) {return false;}
					rule.completed = true;
					break;
			}
		}

		return true;
	}//end isMissionCompleted

//' #########################################################
//' <summary>
//' Have mission failed?
//' </summary>
//'
//' <return>
//' True if mission failed.
//' </return>

	public bool isMissionFailed()
	{
		if (!active) {return true;} // player not active
		if (total_alive_or_rescued_entites() < 1) {return true;} // player have not entities to play
		game_entity entity = null;
		// TryOther turns false while any goal of this player is still open. Only then can an
		// enemy's completed mission count as this player's failure.
		bool TryOther = true;

		// enemy have all dead
		if (need_to_kill_all_enemies && haveAliveEnemies()) {TryOther = false;}

		foreach(game_player_rule rule in rules) {
			switch (rule.action) {
				case "kill":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (entity.rescued) {return true;}
					if (entity.alive) {TryOther = false;}
					break;
				case "protect":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return true;} // protected entity is dead
					// A protect rule keeps the mission open while any active enemy still has
					// living entities.
					if (haveAliveEnemies()) {TryOther = false;}
					break;
				case "rescue":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return true;} // rescued entity is dead
					if (!entity.rescued) {TryOther = false;}
					break;
				case "take":
					if (rule.pickup.picked_by_player != null) {
						if (rule.pickup.picked_by_player.team != team) {return true;} // take by enemy?
					}
					else {
						TryOther = false; // not yet been taken, continue playing..
					}
					break;
			}
		}

		if (!TryOther) {
			foreach(game_player enemy in enemies) {
				if (enemy.isMissionCompleted()) {return true;} // enemy already complete mission
			}
		}

		return false;
	}//end isMissionFailed

//' #########################################################
//' <summary>
//' Why does this mission been completed?
//' </summary>
//'
//' <return>
//' Reason.
//' </return>

	public string isMissionCompletedReason()
	{
		game_entity entity;

		// all enemies need to be dead
		if (need_to_kill_all_enemies && haveAliveEnemies()) {
			return this.title + ": not all enemies killed";
		}

		foreach(game_player_rule rule in this.rules) {
			switch (rule.action) {
				case "kill":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (entity.alive || entity.rescued) {return this.title + ": not killed";}
					rule.completed = true;
					break;
				case "protect":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return this.title + ": not protected";}
					if (entity.rescued) {rule.completed = true;}
					break;
				case "rescue":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return this.title + ": not rescued";}
					if (entity.rescued) {rule.completed = true;}
					break;
				case "take":
					if (rule.pickup.picked_by_player == null) {return this.title + ": not taked";}
					if (rule.pickup.picked_by_player.team != team) {return this.title + ": not taked";}
					rule.completed = true;
					break;
			}
		}

		return this.title + " completed";
	}//end isMissionCompletedReason


//' #########################################################
//' <summary>
//' Why does this mission been failed?
//' </summary>
//'
//' <return>
//' Reason.
//' </return>

	public string isMissionFailedReason()
	{
		if (!active) {return this.title + ": not active";} // player not active
		// Goal states alone decide here. An enemy's completed mission is reported with that
		// enemy's own reason, and "" means no failure was found.
		if (total_alive_or_rescued_entites() < 1) {return this.title + ": no more entites";} // player have not entities to play
		game_entity entity = null;

		foreach(game_player_rule rule in this.rules) {
			switch (rule.action) {
				case "kill":
					entity = this.level.get_entity_by_map_id(rule.entity_map_id);
					if (entity.rescued) {return this.title + ": not killed";}
					break;
				case "protect":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return this.title + ": protect fail";} // protected entity is dead
					break;
				case "rescue":
					entity = level.get_entity_by_map_id(rule.entity_map_id);
					if (!entity.alive && !entity.rescued) {return this.title + ": rescue fail";} // rescued entity is dead
					break;
				case "take":
					if (rule.pickup.picked_by_player != null) {
						if (rule.pickup.picked_by_player.team != this.team) {return this.title + ": take fail";} // take by enemy?
					}
					break;
			}
		}

		foreach(game_player enemy in this.enemies) {
			if (enemy.isMissionCompleted()) {return enemy.isMissionCompletedReason();} // enemy already complete mission
		}

		return "";
	}//end isMissionFailedReason

//' #########################################################
//' <summary>
//' Have this entity?
//' </summary>
//'
//' <param name="entity">
//' Game instance of entity.
//' </param>
//'
//' <return>
//' True if this player have the entity.
//' </return>

	public bool is_owner(game_entity entity)
	{
		if (this.entities.Contains(entity)) {return true;}
		return false;
	}//end is_owner


//' #########################################################
//' <summary>
//' Update clocks, after use of stories.
//' </summary>

	public void update_clocks_after_story()
	{
		// All three clocks restart at the current time, so time spent in the story is not charged.
		// clock_level_time_sub is kept.
		float now = Time.realtimeSinceStartup;
		this.level_start = now;
		this.round_start = now;
		this.turn_start = now;
	}//end update_clocks_after_story


//' #########################################################
//' <summary>
//' Start round.
//' </summary>

	public void start_round()
	{
		// start level clock if first round
		if (this.current_round == 0) {
			if (this.seconds_per_level >= 0f) {this.clock_level_active = true;}
			this.level_start = Time.realtimeSinceStartup;
		}
		else {
			// adjust level clock for time that player waited and didn't know it
			clock_level_time_sub += Time.realtimeSinceStartup - this.time_pass_not_in_player_round;
		}

		this.current_round++;

		// all thiss player entities haven't used turn for this round
		foreach(game_entity entity in this.entities) {

			// Entities that can neither move nor attack start the round already marked used, so
			// they also count toward turns_per_round in turns_left_in_this_round.
			entity.turn_used_this_round = (!entity.can_move && !entity.has_weapon) ? true : false; // you can move or attack only once in one turn

			if (entity.alive) {
				// Ends as the position of the last living entity in list order. It is the
				// reference point for ordering this round.
				this.round_start_position = entity.transform.position;
			}
		}

		// start rounds clock
		if (this.seconds_per_round >= 0f) {this.clock_round_active = true;}
		this.round_start = Time.realtimeSinceStartup;

		// A copy, so that later sorts of entities leave the order get_next_ready_entity_after walks.
		this.orderd_by_round_start_position = new List<game_entity>(this.entities);
		// sort by distance of the entity to the position where round started
		this.orderd_by_round_start_position.Sort((p1,p2)=>Vector3.Distance(p1.transform.position, this.round_start_position).CompareTo(Vector3.Distance(p2.transform.position, this.round_start_position)));

		this.current_turn = 0;
		// current_turn is reset before start_turn increments it, so the first turn of a round is
		// 1.
		this.start_turn();
	}//end start_round

//' #########################################################
//' <summary>
//' End of round.
//' </summary>

	public void end_round()
	{
		this.time_pass_not_in_player_round = Time.realtimeSinceStartup;
	}//end end_round

//' #########################################################
//' <summary>
//' Start turn.
//' </summary>

	public void start_turn()
	{
		// start turns clock
		if (this.seconds_per_turn >= 0f) {this.clock_turn_active = true;}
		this.turn_start = Time.realtimeSinceStartup;
		this.current_turn++;

	}//end start_turn


	List<game_entity> orderd_by_round_start_position;

//' #########################################################
//' <summary>
//' Have any time limitation?
//' </summary>
//'
//' <return>
//' True if any time limit active.
//' </return>

	public bool have_time_limit()
	{
		// AI players never have a time limit, whatever seconds_per_* hold.
		if (!this.human) {return false;} // no time limit / clocks for AI
		if (this.seconds_per_level < 0f && this.seconds_per_round < 0f && this.seconds_per_turn < 0f) {
			return false;
		}
		return true;
	}//end have_time_limit

//' #########################################################
//' <summary>
//' Seconds left this round.
//' </summary>
//'
//' <return>
//' Seconds..
//' </return>

	public float round_seconds_left()
	{
		// While the clock is stopped, the stored stop time replaces the current time, so the value
		// freezes. Example: start 10 s, limit 60 s, stopped at 40 s gives 30 s until the next
		// start.
		return Mathf.Max(0f, this.round_start + this.seconds_per_round - (this.clock_round_active ? Time.realtimeSinceStartup : this.clock_round_stopped));
	}//end round_seconds_left

//' #########################################################
//' <summary>
//' Seconds left this level.
//' </summary>
//'
//' <return>
//' Seconds..
//' </return>

	public float level_seconds_left()
	{
		return Mathf.Max(0f, this.level_start + this.seconds_per_level - (this.clock_level_active ? Time.realtimeSinceStartup : this.clock_level_stopped) + this.clock_level_time_sub);
	}//end level_seconds_left

//' #########################################################
//' <summary>
//' Seconds left this turn.
//' </summary>
//'
//' <return>
//' Seconds..
//' </return>

	public float turn_seconds_left()
	{
		return Mathf.Max(0f, this.turn_start + this.seconds_per_turn - (this.clock_turn_active ? Time.realtimeSinceStartup : this.clock_turn_stopped));
	}//end turn_seconds_left

//' #########################################################
//' <summary>
//' Seconds left from active clock.
//' </summary>
//'
//' <return>
//' Tuple: clock name and seconds.
//' </return>

	public KeyValuePair<string, float> seconds_left()
	{
		List<KeyValuePair<string, float>> rs = new List<KeyValuePair<string, float>>();
		if (this.seconds_per_level >= 0f) {rs.Add(new KeyValuePair<string, float>("level", this.level_seconds_left()));}
		if (this.seconds_per_round >= 0f) {rs.Add(new KeyValuePair<string, float>("round", this.round_seconds_left()));}
		if (this.seconds_per_turn >= 0f) {rs.Add(new KeyValuePair<string, float>("turn", this.turn_seconds_left()));}
		// Returns the clock with the fewest seconds left, or ("", 0) when no clock is limited.
		// Example: level 50 s and turn 12 s give ("turn", 12).
		if (rs.Count < 1) {return new KeyValuePair<string, float>("", 0f);}
		if (rs.Count == 1) {return rs[0];}
		rs.Sort((p1,p2)=>p1.Value.CompareTo(p2.Value));
		return rs[0];
	}//end seconds_left

//' #########################################################
//' <summary>
//' Have time run out for any clock?
//' </summary>
//'
//' <return>
//' True if time ran out.
//' </return>

	public bool times_up()
	{
		// Only active clocks can expire, so a turn ended by EndTurn cannot time out. The level
		// test here uses the current time, not a stop time.
		if (this.clock_turn_active && this.turn_start + this.seconds_per_turn - Time.realtimeSinceStartup < 0f) {return true;}
		if (this.clock_round_active && this.round_start + this.seconds_per_round - Time.realtimeSinceStartup < 0f) {return true;}
		if (this.clock_level_active && this.level_start + this.seconds_per_level - Time.realtimeSinceStartup + this.clock_level_time_sub < 0f) {return true;}
		return false;
	}//end times_up

//' #########################################################
//' <summary>
//' Used entities turns in this round.
//' </summary>
//'
//' <return>
//' Number of turns.
//' </return>

	public int turns_used_in_this_round()
	{
		int taked = 0;
		foreach(game_entity entity in this.entities) {
			if (entity.turn_used_this_round) {taked++;}
		}
		return taked;
	}//end turns_used_in_this_round

//' #########################################################
//' <summary>
//' Entities turns left this round.
//' </summary>
//'
//' <return>
//' Number of turns.
//' </return>

	public int turns_left_in_this_round()
	{
		int taked = 0;
		int entities_alive = 0;
		foreach(game_entity entity in this.entities) {
			if (entity.turn_used_this_round) {taked++;}
			else {
				if (entity.alive) {entities_alive++;}
			}
		}
		if (taked >= this.turns_per_round) {return 0;}
		// Capped both by the round allowance and by living, unused entities. Example:
		// turns_per_round 3, one turn used and one living unused entity give min(1, 2) = 1.
		return Mathf.Min(entities_alive, this.turns_per_round - taked);
	}//end turns_left_in_this_round

//' #########################################################
//' <summary>
//' Stop any clock, when turn ends.
//' </summary>

	public void EndTurn()
	{
		this.clock_turn_active = false;
		this.clock_turn_stopped = Time.realtimeSinceStartup;

		// end round, if there area no more turns left
		if (this.turns_left_in_this_round() < 1) {
			this.clock_round_stopped = Time.realtimeSinceStartup;
			this.clock_round_active = false;
		}
	}//end EndTurn

//' #########################################################
//' <summary>
//' Return alive entity with last range from round start position.
//' </summary>
//'
//' <return>
//' Game instance of this entity.
//' </return>

	public game_entity get_next_ready_entity()
	{
		List<game_entity> entities = new List<game_entity>();
		foreach(game_entity entity in this.entities) {
			if (!entity.alive) {continue;}
			if (entity.turn_used_this_round) {continue;}
			// Entities without a tile are skipped, and distance here uses the tile position
			// instead of the transform.
			if (!entity.tile) {continue;}
			entities.Add(entity);
		}
		if (entities.Count < 1) {return null;}
		entities.Sort((p1,p2)=>Vector3.Distance(p1.tile._position, this.round_start_position).CompareTo(Vector3.Distance(p2.tile._position, this.round_start_position)));
		return entities[0];
	}//end get_next_ready_entity

//' #########################################################
//' <summary>
//' Return alive entity with last range from this position.
//' </summary>
//'
//' <return>
//' Game instance of this entity.
//' </return>

	public game_entity get_next_ready_entity_near(Vector3 pos)
	{
		List<game_entity> entities = this.entities;
		// Sorts this.entities in place; the round order walked by get_next_ready_entity_after is a
		// copy.
		entities.Sort((p1,p2)=>Vector3.Distance(p1.transform.position, pos).CompareTo(Vector3.Distance(p2.transform.position, pos)));

		foreach(game_entity entity in entities) {
			if (!entity.alive) {continue;}
			if (entity.turn_used_this_round) {continue;}
			return entity;
		}

		// Reached only when no living unused entity is left, in which case the fallback also
		// returns null.
		return this.get_next_ready_entity();
	}//end get_next_ready_entity_near

//' #########################################################
//' <summary>
//' Return alive entity that is next ready and near after particular entity.
//' </summary>
//'
//' <return>
//' Game instance of this entity.
//' </return>

	public game_entity get_next_ready_entity_after(game_entity after_entity)
	{
		// Walks the round order and returns the first ready entity after after_entity. If none
		// follows it, or after_entity is not in the list, the entity nearest the round start is
		// used.
		if (after_entity == null) {return this.get_next_ready_entity();}
		bool take_next = false;
		foreach(game_entity entity in this.orderd_by_round_start_position) {
			if (entity == after_entity) {
				take_next = true;
				continue;
			}
			if (!take_next) {continue;}
			if (!entity.alive) {continue;}
			if (entity.turn_used_this_round) {continue;}
			return entity;
		}

		return this.get_next_ready_entity();
	}//end get_next_ready_entity_after

//' #########################################################
//' <summary>
//' Entities left.
//' </summary>
//'
//' <return>
//' Number of entities.
//' </return>

	public int total_alive_or_rescued_entites()
	{
		int taked = 0;
		foreach(game_entity entity in this.entities) {
			// Rescued entities count as still in play, so a side whose units all escaped has not
			// failed.
			if (entity.alive || entity.rescued) {taked++;}
		}
		return taked;
	}//end total_alive_or_rescued_entites

	public int total_alive_entites()
	{
		int taked = 0;
		foreach(game_entity entity in this.entities) {
			if (entity.alive) {taked++;}
		}
		return taked;
	}//end total_alive_entites

	public int total_alive_friends()
	{
		int taked = 0;
		foreach(game_player player in this.friends) {
			if (!player.active) {continue;}
			taked += player.total_alive_entites();
		}
		return taked;
	}//end total_alive_friends

	public int total_alive_enemies()
	{
		int taked = 0;
		foreach(game_player player in this.enemies) {
			if (!player.active) {continue;}
			taked += player.total_alive_entites();
		}
		return taked;
	}//end total_alive_enemies

}//end class
