using System.Linq;
using UnityEngine;
using Xunit;

// Job 1: start-up and sign-in through the host's scenes, to the lobby with the server's values.
public class StartTests
{
    [Fact]
    public void SignInShowsTheServersUserAndKeepsTheApptoken() => TestLevel.Run(server =>
    {
        var user = server.Users.Values.Single();
        user.Name = "Tester";
        user.Wallet["cash"] = 120;
        user.Wallet["gold"] = 7;
        user.Wallet["stars"] = 3;

        // a restart from the same PlayerPrefs signs in as the same user
        TestLevel.Start(server, Engine.PersistentDataPath);
        Assert.Single(server.Users);
        Assert.Equal("Tester", app.ui.profile_player_username.text);
        Assert.Equal("120", app.ui.counter_cash.value_text.text);
        Assert.Equal("7", app.ui.counter_gold.value_text.text);
        Assert.Equal("3", app.ui.counter_stars.value_text.text);
    });
}
