using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Job 24 in a level: an admin's keys W and L end it at once (the U key and the admin log: LobbyTests).
public class AdminTests
{
    static void Key(KeyCode k)
    {
        Engine.KeyDown(k);
        Engine.RunFor(0.2f);
    }

    [Fact]
    public void AnAdminsKeysWinOrLoseTheLevelAtOnce()
    {
        var server = TestLevel.Start();
        try
        {
            // a level by data (app.LoadLevelByData) is the admin's own: the end shows in the turn text
            TestLevel.Load();
            Key(KeyCode.W);
            Assert.DoesNotContain("Game Over", app.ui.TurnDescription.text);
            server.Admin = true;
            app.call(new Dictionary<string, string> { ["action"] = "ping" });
            Assert.True(Engine.RunUntil(() => app.admin, 10f));
            Key(KeyCode.W);
            Assert.Equal("Game Over / Mission completed / You won", app.ui.TurnDescription.text);

            // a story level ends in the lose dialog
            app.LoadLevel("2", "story", "2");
            Assert.True(Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.game_started, 20f));
            Key(KeyCode.L);
            Assert.True(app.ui.level_dialog.gameObject.activeSelf);
            Assert.True(app.ui.level_dialog.lose_text.activeSelf);
        }
        finally { server.Stop(); }
    }
}
