/*
 * Each test, run through TestLevel.Run, puts a booster to work on the same 5x5 board and checks
 * health, ownership, stock and log afterwards. Use sets the player's stock, loads the board with
 * that booster allowed once, fixes the booster button's numbers, then presses the button and taps
 * a tile, as the player would. The last test gives the booster to the computer's side instead and
 * waits for the computer to use it on its own turn.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static TestLevel;

// game_booster: each booster chosen and aimed by the player (button → tile → log → play_log), and the
// computer's use on its own turn.
public class BoosterTests
{
	// 5x5: the player's units at 1,1 (health 3 of 6) and 2,1 (6 of 6); enemies at 1,3 (5 of 5) and 3,3 (2 of 5).
	static game_level Load(string boosters, int ai_pre = 0) => Board(5, 5, new[] { (1, 1, Unit("Player", 3, 6, 2, 1, 1, 1)),
		(2, 1, Unit("Player", 6, 6, 2, 1, 1, 1)), (1, 3, Unit("Enemy", 5, 5, 2, 1, 1, 1)), (3, 3, Unit("Enemy", 2, 5, 2, 1, 1, 1)) },
		",\"level_ai_boosters_pre\":" + ai_pre + ",\"boosters\":{" + boosters + "}");

	/// <summary>
	/// With the minimum and maximum force equal there is no spread, so each test can expect exact
	/// health values.
	/// </summary>
	static game_booster Booster(string name, int force, int radius)
	{
		var b = app.ui.boosters.First(x => x.booster_name == name);
		b.booster_force_min = b.booster_force_max = force;
		b.booster_explode_radius = radius;
		b.booster_entity_model = "Soldier_a_a_a_a_none_Handgun";
		return b;
	}

	// The player's stock is 2 and the level allows 1; the booster is chosen and the tile tapped.
	static game_level Use(string name, int x, int y, int force = 2, int radius = 1)
	{
		// Stock 2 against the level's limit of 1: one use should leave stock 1 and limit 0, as the
		// medibomber test checks.
		vars.booster(name, 2);
		var level = Load("\"" + name + "\":1");
		var b = Booster(name, force, radius);
		b.button_clicked();
		level.tile_clicked(level.get_tile(x, y).transform.position);
		// The short run lets the tap go through first; the wait then ends once the level's action
		// queue is empty, failing after 10 seconds.
		Engine.RunFor(0.2f);
		Assert.True(Engine.RunUntil(() => level.queue.Count == 0, 10f));
		return level;
	}

	static int Health(game_level level, int x, int y) => level.get_tile(x, y).tile_entity.entity_health;

	[Fact]
	public void MedibomberHealsAroundTheTargetAndTakesOneFromStockAndLimit() => Run(_ =>
	{
		// Force 2, radius 2 at 1,2: the unit at 1,1 goes from 3 to 5, while the unit at 2,1 is
		// already full at 6 and stays there.
		var level = Use("medibomber", 1, 2, 2, 2);
		Assert.Equal(5, Health(level, 1, 1));
		Assert.Equal(6, Health(level, 2, 1)); // full stays full
		Assert.Equal(2, Health(level, 3, 3)); // out of range
		var b = app.ui.boosters.First(x => x.booster_name == "medibomber");
		Assert.Equal(1, vars.booster("medibomber"));
		// The level's limit of 1 is used up, so the button can no longer be pressed even though
		// stock is left.
		Assert.Equal(0, b.booster_use_limit);
		Assert.False(b.rend.interactable);
		Assert.Contains("\"booster\"", level.log.save_all(false));
	});

	[Fact]
	public void ExterminatorDamagesAroundTheTargetAndKills() => Run(_ =>
	{
		// Default force 2, radius 1 at 2,3: the enemy at 1,3 drops from 5 to 3 and the one at 3,3
		// drops from 2 to 0 and leaves its tile.
		var level = Use("exterminator", 2, 3);
		Assert.Equal(3, Health(level, 1, 3));
		Assert.Null(level.get_tile(3, 3).tile_entity);
		Assert.Equal(3, Health(level, 1, 1));
	});

	[Fact]
	public void TerminatorStrikesOnlyTheUnitOnTheTile() => Run(_ =>
	{
		// Force 3 takes the enemy at 1,3 from 5 to 2, but even with radius 2 the enemy at 3,3
		// keeps its 2.
		var level = Use("terminator", 1, 3, 3, 2);
		Assert.Equal(2, Health(level, 1, 3));
		Assert.Equal(2, Health(level, 3, 3));
		Assert.Equal(3, Health(level, 1, 1));
	});

	[Fact]
	public void DuplicatorCopiesTheUnitOntoTheClosestFreeTile() => Run(_ =>
	{
		var level = Use("duplicator", 1, 1);
		var source = level.get_tile(1, 1).tile_entity;
		// The copy is found by its map_id above 250; it takes the source's 3 of 6 health.
		var copy = level.level_entities.Single(e => e.map_id > 250);
		Assert.Equal(1, level.tile_distance(copy.tile, source.tile));
		Assert.Same(copy, copy.tile.tile_entity);
		Assert.Equal(3, (int) copy.entity_health);
		Assert.Equal(6, (int) copy.entity_health_full);
		Assert.Equal("bullet", copy.entity_weapon_type.GetValue());
		Assert.Equal(source.prefab_name, copy.prefab_name);
		Assert.Same(source.player, copy.player);
		Assert.Contains(copy, source.player.entities);
	});

	[Fact]
	public void SnatcherBringsTheUnitOverToTheUser() => Run(_ =>
	{
		// The enemy at 1,3 changes sides and moves from the computer's entity list to the
		// player's.
		var level = Use("snatcher", 1, 3);
		var unit = level.get_tile(1, 3).tile_entity;
		var player = level.GetLocalPlayer();
		Assert.Same(player, unit.player);
		Assert.Equal(1, unit.team);
		Assert.Contains(unit, player.entities);
		Assert.DoesNotContain(unit, level.GetPlayerByTeam(-1).entities);
	});

	[Fact]
	public void GroundsterPutsANewUnitOfTheUserOnTheTile() => Run(_ =>
	{
		// 4,4 starts empty, so the unit there can only come from the booster.
		var level = Use("groundster", 4, 4);
		var unit = level.get_tile(4, 4).tile_entity;
		Assert.NotNull(unit);
		Assert.Equal("Soldier", unit.prefab_name);
		Assert.True(unit.map_id > 250);
		Assert.Same(level.GetLocalPlayer(), unit.player);
		Assert.Contains(unit, level.GetLocalPlayer().entities);
		Assert.Contains(unit, level.level_entities);
		Assert.True(unit.can_move && unit.can_damage); // the soldier prefab's own stats
	});

	[Fact]
	public void TheComputerSnatchesOneOfThePlayersUnitsOnItsTurn() => Run(_ =>
	{
		// The second argument sets level_ai_boosters_pre to 100, which goes with the computer's
		// side holding the snatcher.
		var level = Load("\"snatcher\":1", 100);
		Booster("snatcher", 0, 0);
		var cpu = level.GetPlayerByTeam(-1);
		Assert.True(cpu.boosters.ContainsKey("snatcher"));
		// The list is copied first, because a snatched unit leaves the player's entity list.
		var mine = level.GetLocalPlayer().entities.ToList();
		level.button_unit_skip();
		Engine.RunFor(1f);
		level.button_unit_skip();
		Until(() => mine.Any(e => e.player == cpu));  // the computer thinks on its own thread
		// Using the booster removes it from the computer's booster dictionary.
		Assert.False(cpu.boosters.ContainsKey("snatcher"));
		Assert.Contains("\"booster\"", level.log.save_all(false));
	});
}
