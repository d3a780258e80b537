// game_battle (job 16): an arena match through the server stand-in's room relay. The game is one side; the other
// side is a raw TCP client speaking the relay's frames as a second game would.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Server;
using UnityEngine;
using Xunit;
using static TestLevel;

public class BattleTests
{
	static JsonObject Read(TcpClient c)
	{
		Until(() => c.Available > 0);
		return TestLevel.Read(c);
	}

	// one log row of the other side, as game_log_manager sends it
	internal static void Send(TcpClient c, string action, int source = 0, int target = 0, string text = "") => Write(c, new JsonObject
	{
		["type"] = "message",
		["data"] = new JsonObject { ["action"] = action, ["created"] = "", ["by"] = "other", ["team"] = 1, ["source"] = source, ["target"] = target, ["force"] = 0.5, ["text"] = text }.ToJsonString()
	});

	// the start dialog's play button; the new level is on the matching screen
	internal static game_level Play(Action show)
	{
		var last = app.instance.current_level;
		show();
		app.ui.level_dialog.button_play();
		Until(() => app.instance.current_level != null && app.instance.current_level != last && app.ui.matching.gameObject.activeSelf);
		return app.instance.current_level;
	}

	// the other side opens the room as team 1, so the game joins as team -1
	internal static TcpClient Open(GameServer server, string room)
	{
		var c = new TcpClient(server.TcpHost, server.TcpPort) { ReceiveTimeout = 5000 };
		Write(c, new JsonObject { ["type"] = "user.set", ["name"] = "name", ["value"] = "other" });
		Write(c, new JsonObject { ["type"] = "room.enter", ["name"] = room, ["max_users"] = 2, ["prop_name"] = "host_team", ["prop_value"] = "1" });
		Assert.Equal("room.create", (string)Read(c)["type"]);
		return c;
	}

	// the game's side tells who it is and is ready; then the other side does
	internal static void Ready(TcpClient other, game_level level)
	{
		Assert.Equal("room.ready", (string)Read(other)["type"]);
		JsonObject row;
		do row = JsonNode.Parse((string)Read(other)["data"]).AsObject(); while ((string)row["action"] != "player.ready");
		Assert.Equal(-1, (int)row["team"]);
		Send(other, "player.username", text: "Other");
		Send(other, "player.ready");
		Until(() => level.game_started);
		Assert.Equal("Other", app.ui.profile_enemy_username.text);
	}

	[Fact]
	public void OnlineBattleReplaysTheOtherSideAndFallsBackToTheComputerOrAWin() => Run(server =>
	{
		var user = server.Users.Values.Single();

		// no one comes: the matching screen shows the server's match wait, then the computer plays the other side
		server.MatchWait[0] = 5;
		var level = Play(() => app.ui.level_dialog.show_start_random_match("4"));
		Until(() => app.ui.matching.waitting_time.text == "0:05");
		Until(() => level.game_started);
		Assert.All(level.players, p => Assert.True(p.local));
		Assert.Single(level.players, p => p.human);

		// a random opponent: its move, then its duplicator on the moved unit
		server.MatchWait[0] = 60;  // the opponent waits in the room: no wait is to run out
		var other = Open(server, "battle_4_" + vars.bundleversion());
		level = Play(() => app.ui.level_dialog.show_start_random_match("4"));
		Ready(other, level);
		var team1 = level.GetPlayerByTeam(1);
		Assert.True(team1.human && !team1.local);
		var unit = level.get_tile(1, 5).tile_entity;
		Send(other, "entity.move", unit.map_id, level.get_idx(1, 3));
		Until(() => unit.tile == level.get_tile(1, 3) && level.queue.Count == 0);
		Send(other, "booster", 0, level.get_idx(1, 3), "duplicator");
		Until(() => team1.entities.Count == 3 && level.queue.Count == 0);
		Assert.Same(team1, level.GetCurrentPlayer());

		// it leaves: the game reports the battle and the computer plays that side's turns
		other.Close();
		Until(() => team1.local && !team1.human);
		Until(() => user.Events.TryGetValue("battle.report 4", out int n) && n == 1);
		Until(() => level.GetCurrentPlayer() == level.GetPlayerByTeam(-1), 30f);

		// a friend's invite (the inbox's private_battle) names the room; the friend leaving is a reported win
		other = Open(server, "friend_room");
		level = Play(() => app.ui.level_dialog.show_start_private_match_join("4", "friend_room", "Other", ""));
		Ready(other, level);
		other.Close();
		Until(() => user.Wins == 1 && user.Events["battle.report 4"] == 2);
		Assert.False(level.GetPlayerByTeam(1).local);
	});
}
