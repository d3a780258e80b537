/*
 * Runs lobby features inside TestLevel.Run against the user record of the single signed-in
 * account. A test changes that record on the server, then uses Sync to ping so the next reply
 * brings the change into the app. Buttons are pressed through Press, which calls a scene method by
 * type and name and then runs the engine for a second so replies and animations settle. The tests
 * cover call order and the offline queue, bundle caching, the profile counters, the store, the
 * reward popup, banners, the daily bonus, the wheel, level selection, the level dialog, inbox
 * messages, Facebook, audio and the admin tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Facebook.Unity;
using Server;
using UnityEngine;
using Xunit;

// The lobby's jobs (2-12, 17, 18, 21, 24 of JOBS.md; job 3's reset and blocked account: FaultTests) as the host
// joins them: the app signed in to the server stand-in (TestLevel.Run), scene buttons pressed with Program.Call.
public class LobbyTests
{
    // the server changes the record; the next reply brings it
    static void Sync(Func<bool> arrived)
    {
        // The ping is a server call whose reply carries the changed record; the wait then allows
        // up to 10 s for it to apply.
        TestLevel.Ping();
        Assert.True(Engine.RunUntil(arrived, 10f));
    }

    static void Press(string type, string method, params string[] args)
    {
        // The second of engine time after each press lets its server reply, popups and tweens
        // finish before the caller asserts.
        Program.Call(type, method, args);
        Engine.RunFor(1f);
    }

    /// <summary>
    /// Reads the names on the store cards currently shown, in hierarchy order.
    /// </summary>
    static string[] Cards() => app.ui.store.items_container.GetComponentsInChildren<game_product_item>().Select(i => i.prodcut_name.text).ToArray();

    /// <summary>
    /// The server holds exactly one user, the account TestLevel.Run signed in.
    /// </summary>
    static void Run(Action<GameServer, User> job) => TestLevel.Run(server => job(server, server.Users.Values.Single()));

    [Fact]
    public void ServerCallsAreAnsweredInOrderAndTheQueueIsKeptOnAConnectionError() => Run((server, u) =>
    {
        // Set on the server only; the app sees 70 when the first reply arrives.
        u.Wallet["cash"] = 70;
        var order = new List<string>();
        int cash_in_callback = -1;
        // The queued grant travels with the next call.
        vars.queue_push("get_product", "daily_bouns", product_id: "2");  // day 2: 20 gold
        app.call(new Dictionary<string, string> { ["action"] = "ping" }, (s, e) => { order.Add("first"); cash_in_callback = vars.cash(); });
        app.call(new Dictionary<string, string> { ["action"] = "buy.product", ["product_id"] = "10" }, (s, e) => order.Add("second"));
        Assert.True(Engine.RunUntil(() => order.Count == 2, 10f));
        Assert.Equal(new[] { "first", "second" }, order);
        Assert.Equal(70, cash_in_callback);  // the reply's fields are applied before the callback
        // Cash goes from 70 to 570: the cash pack adds 500. Gold goes from 0 to 10: the bonus
        // gives 20 and the pack costs 10.
        Assert.Equal(570, vars.cash());  // the queued 20 gold paid for the cash pack
        Assert.Equal(10, vars.gold());
        // Once the call has carried the queued item, the queue is empty.
        Assert.Equal("", vars.queue_pull());

        vars.queue_push("campaign_level", "level_win", campaign_level: "2");
        // With the server stopped, the next call fails, and the item queued just before must stay
        // queued.
        server.Stop();
        string reply = null;
        app.call(new Dictionary<string, string> { ["action"] = "ping" }, (s, e) => reply = s);
        Assert.True(Engine.RunUntil(() => reply != null, 10f));
        // A failed call still answers its callback, with a reply naming ConnectionError, and the
        // campaign item is still in the queue.
        Assert.Contains("ConnectionError", reply);
        Assert.Contains("\"campaign_level\":\"2\"", vars.queue_pull());
    });

    [Fact]
    public void TheBundleIsCachedAndTheAdminTestingBundleSwitchesInAndOut() => Run((server, u) =>
    {
        // The bundle address ends in /bundle/1, and its content is already in the cache after
        // sign-in.
        Assert.EndsWith("/bundle/1", vars.bundle());
        Assert.NotNull(app.cache.get(vars.bundle()));
        var downloads = new List<string>();
        // Counts "loading bundle" log lines, which mark a download.
        Action<string> log = l => { if (l.StartsWith("loading bundle")) downloads.Add(l); };
        Engine.Logged += log;
        try
        {
            // The server must report an admin before the testing bundle can be switched on.
            server.Admin = true;
            app.bundle.switch_test_bundle(true);
            Assert.True(Engine.RunUntil(() => app.bundle.get_container_title("shop") == "SHOP (TESTING)", 10f));
            app.bundle.switch_test_bundle(false);
            Assert.True(Engine.RunUntil(() => app.bundle.get_container_title("shop") == "SHOP", 10f));
            Engine.RunFor(2f);
            Assert.Empty(downloads);  // the reloads reuse the cached bundle
        }
        finally { Engine.Logged -= log; }
    });

    [Fact]
    public void TheLobbyShowsTheProfileAndCountsUpToANewBalance() => Run((server, u) =>
    {
        // Sign-in fills the profile name and picture, and cash starts at 0.
        Assert.Equal(u.Name, app.ui.profile_player_username.text);
        Assert.NotNull(app.ui.profile_player_image.texture);
        Assert.Equal("0", app.ui.counter_cash.value_text.text);
        u.Wallet["cash"] = 300;
        u.Wallet["spins"] = 2;
        u.Boosters["snatcher"] = 4;
        // The record now has cash 300, 2 spins and 4 snatcher boosters.
        Sync(() => vars.cash() == 300);
        Engine.RunFor(0.25f);
        Assert.InRange(int.Parse(app.ui.counter_cash.value_text.text), 1, 299);  // counting up
        Engine.RunFor(0.5f);
        // After 0.75 s in total the counter has reached 300; spins and the booster counter show
        // their new values at once.
        Assert.Equal("300", app.ui.counter_cash.value_text.text);
        Assert.Equal("2", app.ui.spin_the_wheel.spins_amount.text);
        Assert.Equal("4", app.ui.boosters.Single(b => b.booster_name == "snatcher").text_counter.text);
    });

    [Fact]
    public void TheStoreBuysWithTheBalanceOrOpensTheTopUpTab() => Run((server, u) =>
    {
        // Opening the shop lists six categories, with CASH selected and showing its two cards.
        Press("game_store", "Show", "shop");
        Assert.Equal(new[] { "CASH", "GOLD", "STARS", "SPINS", "BOOSTERS", "HERO" },
            app.ui.store.categories_container.GetComponentsInChildren<game_product_category>().Select(c => c.category_name.text));
        Assert.Equal(new[] { "Cash Pack", "Cash for an Ad" }, Cards());

        Press("game_product_item", "button_buy");  // 10 gold, with none
        // With no gold the buy fails and the store switches to the GOLD tab so the player can top
        // up.
        Assert.Equal("You need to more gold", app.ui.minierror.text.text);
        Assert.Equal(new[] { "Gold Pack", "Gold Chest" }, Cards());

        u.Wallet["gold"] = 10;
        Sync(() => vars.gold() == 10);
        // With 10 gold synced, CASH is opened again and the cash pack bought: cash becomes 500 and
        // gold 0.
        Press("game_product_category", "button_clicked");  // back to CASH
        Press("game_product_item", "button_buy");
        Assert.True(Engine.RunUntil(() => vars.cash() == 500, 10f));
        Assert.Equal(0, vars.gold());
        Engine.RunFor(1f);
        Assert.Equal("500", app.ui.counter_cash.value_text.text);

        // "#2" picks the second matching item, the ad card.
        Press("game_product_item#2", "button_buy");  // the ad stand-in plays it to the end
        Assert.True(Engine.RunUntil(() => vars.cash() == 600, 10f));
        // The ad reward is recorded on the server as well.
        Assert.Equal(600, u.Wallet["cash"]);
    });

    // another tab chosen while the first still loads, a store with nothing active, a reply that is not JSON
    [Fact]
    public void TheStoreShowsOneTabAtATimeAndEndsItsLoaderOnAnEmptyStoreOrABadReply() => Run((server, u) =>
    {
        var store = app.ui.store;
        store.Show("shop");
        Engine.Frame();  // the tabs are made and CASH's cards come one a frame
        // Switching to gold before CASH's cards finish must leave only the gold cards.
        store.set_category("category-gold");
        Engine.RunFor(1f);
        Assert.Equal(new[] { "Gold Pack", "Gold Chest" }, Cards());

        // An unknown container still shows the store, at alpha 1, and turns the mini loader off.
        store.Show("nothing");
        Engine.RunFor(1f);
        Assert.Equal(1f, store.rend.alpha);
        Assert.False(app.ui.miniloader.gameObject.activeSelf);

        Press("game_store", "Show", "shop");
        // Pointing the base URL at a picture makes the next call's reply unreadable as JSON.
        vars.baseurl(server.Address + server.ServicePath + "images/none.png");  // answers with a picture
        Press("game_product_item#2", "button_buy");  // Cash for an Ad
        Assert.True(Engine.RunUntil(() => app.ui.minierror.gameObject.activeSelf, 10f));
        // A reply that is not JSON ends in CONNECTION ERROR, with the loader hidden.
        Assert.Equal("CONNECTION ERROR", app.ui.minierror.text.text);
        Assert.False(app.ui.miniloader.gameObject.activeSelf);
    });

    [Fact]
    public void TheRewardPopupShowsEachRewardOfTheProduct() => Run((server, u) =>
    {
        var window = app.ui.product_window;
        // product-7 shows the header Day 7 and two visible reward amounts, 50 and 5.
        window.Show("product-7");
        Assert.Equal("Day 7", window.header.text);
        var shown = window.product_container.GetComponentsInChildren<UnityEngine.UI.Text>().Where(t => t.gameObject.activeInHierarchy);
        Assert.Equal(new[] { "50", "5" }, shown.Select(t => t.text));
        Press("game_product_window", "button_thanks");
        Assert.False(window.gameObject.activeSelf);

        // nothing to show while a hide is pending: the hide still ends
        window.Show("product-7");
        // Show, Hide, then Show with an empty code: after a second the window must end hidden.
        window.Hide();
        window.Show("");
        Engine.RunFor(1f);
        Assert.False(window.gameObject.activeSelf);
    });

    // the banner at full size, else null
    static T Shown<T>(Component banners) where T : Component =>
        banners.GetComponentsInChildren<T>().FirstOrDefault(b => b.transform.localScale.x > 0.99f);

    [Fact]
    public void BannersRotateAndOpenTheSaleOrTheChallenge() => Run((server, u) =>
    {
        var sales = app.ui.product_banners;
        // Wait up to 12 s for a different sale banner to reach full size; the pattern match treats
        // a moment with no full-size banner as not yet.
        int first = Shown<game_product_banner_item>(sales).product_id;
        Assert.True(Engine.RunUntil(() => Shown<game_product_banner_item>(sales)?.product_id is int id && id != first, 12f));
        // Clicking the sale banner opens the store on its sale container.
        Press("game_product_banner", "banner_click");
        Assert.Equal("ON SALE", app.ui.store.store_name.text);
        Assert.Equal(new[] { "Weekend Sale", "Spin Deal" }, Cards());

        // The level banner opens the level list with the banner's level selected.
        string level = Shown<game_level_banner_item>(app.ui.level_banners).level_id;
        Press("game_level_banner", "banner_click");
        var rows = app.ui.level_manager.levels_container.GetComponentsInChildren<game_level_item>();
        Assert.Equal(new[] { "Zombie Night", "Night Raid" }, rows.Select(r => r.title.text));
        Assert.Equal(level, rows.Single(r => r.selected.activeSelf).level_id);
    });

    // a banner whose countdown ran out destroys itself; the rotation goes on with the ones left
    [Fact]
    public void AnExpiredBannerLeavesTheRotation() => Run((server, u) =>
    {
        // Starting both strips and destroying their hidden items (scale near 0) leaves rotations
        // that must go on with the banners still present.
        Component[] strips = { app.ui.product_banners, app.ui.level_banners };
        app.ui.product_banners.StartBanners();
        app.ui.level_banners.StartBanners();
        foreach (var item in strips.SelectMany(s => s.GetComponentsInChildren<Transform>().Where(t => t.parent == s.transform && t.localScale.x < 0.01f)))
            UnityEngine.Object.Destroy(item.gameObject);
        Engine.RunFor(16.5f);  // past the first switch of each (10 s and 15 s)
        Assert.NotNull(Shown<game_product_banner_item>(app.ui.product_banners));
        Assert.NotNull(Shown<game_level_banner_item>(app.ui.level_banners));
    });

    [Fact]
    public void TheDailyBonusClaimsTodaysCardAndGrantsIt() => Run((server, u) =>
    {
        // The daily bonus shows seven cards: the first can be claimed, and the other six are
        // locked at alpha 1.
        Press("game_daily_bouns", "banner_clicked");
        game_daily_bouns_item[] Cards() => app.ui.daily_bouns.items_container.GetComponentsInChildren<game_daily_bouns_item>();
        Assert.Equal(7, Cards().Length);
        Assert.True(Cards()[0].ButtonClaim.activeSelf);
        Assert.True(Cards().Skip(1).All(c => c.locked.alpha == 1));

        Press("game_daily_bouns", "button_claim");
        // Claiming day 1 gives 500 cash and 3 spins and opens the reward window for Day 1.
        Assert.True(Engine.RunUntil(() => vars.cash() == 500 && vars.spins() == 3, 10f));
        Assert.Equal("Day 1", app.ui.product_window.header.text);
        Engine.RunFor(1f);
        // After the claim, the first card shows received and the second shows it can be claimed
        // tomorrow.
        Assert.True(Cards()[0].RewardRecived.activeSelf);
        Assert.True(Cards()[1].GetItTomorrow.activeSelf);
        Sync(() => u.Wallet["cash"] == 500);  // the queued grant reaches the server
        // The server counts one claimed day.
        Assert.Equal(1, u.Days);
    });

    [Fact]
    public void TheWheelLandsOnThePrizeTheServerChoseOrAsksForSpins() => Run((server, u) =>
    {
        var wheel = app.ui.spin_the_wheel;
        Press("game_spin_the_wheel", "banner_clicked");
        var slices = wheel.slice_container.GetComponentsInChildren<game_spin_the_wheel_item>();
        // The wheel has five slices, and with no spins a spin shows the spins error.
        Assert.Equal(5, slices.Length);
        Press("game_spin_the_wheel", "button_spin");
        Assert.Equal("You need to more spins", app.ui.minierror.text.text);

        u.Wallet["spins"] = 1;
        Sync(() => vars.spins() == 1);
        // The error is closed before the spin that now has one spin available.
        app.ui.minierror.button_close();
        Press("game_spin_the_wheel", "button_spin");
        Assert.True(Engine.RunUntil(() => app.ui.product_window.gameObject.activeSelf, 60f));
        float angle = wheel.slice_container.localEulerAngles.z;
        // The z angle is brought into 0–360 even when negative and divided by the slice width of
        // 72°: an angle of -100 gives 260, which is slice 3.
        var under_pointer = slices[(int)(((angle % 360) + 360) % 360 / (360f / slices.Length))];
        Assert.Equal(under_pointer.product.product_name, app.ui.product_window.header.text);
        // Spins were 1, one was used and the prize added its value_spins, so the balance equals
        // that value.
        Assert.Equal(under_pointer.product.value_spins, vars.spins());  // one spin used, the prize granted
    });

    [Fact]
    public void LevelSelectListsStoryLevelsByCampaignLevelAndTheArena() => Run((server, u) =>
    {
        var levels = app.ui.level_manager;
        // Each row becomes title:state, read from which of its play, done and locked objects is
        // active.
        string[] Rows() => levels.levels_container.GetComponentsInChildren<game_level_item>()
            .Select(r => r.title.text + ":" + (r.button_play.activeSelf ? "play" : r.button_done.activeSelf ? "done" : r.locked.activeSelf ? "locked" : "")).ToArray();
        // At campaign level 1 only Outpost is playable; at level 2 Outpost is done and Bridge
        // playable.
        Assert.Equal(new[] { "Outpost:play", "Bridge:locked" }, Rows());
        u.CampaignLevel = 2;
        Sync(() => vars.campaign_level() == 2);
        levels.categories_container.GetComponentsInChildren<game_level_category>().Single(c => c.container_code == "story").button_clicked();
        Assert.Equal(new[] { "Outpost:done", "Bridge:play" }, Rows());
        // The multiplayer button swaps in the arena title and its single level.
        Press("game_level_manager", "button_multiplayer_click");
        Assert.Equal("MULTIPLAYER ONLINE BATTLE ARENA", levels.level_container_title.text);
        Assert.Equal(new[] { "Crossroads:play" }, Rows());
    });

    // the dialog as a level row opens it, then play
    static void Play(string id, string type, string number, string price)
    {
        // Opens the dialog for a level, checks the price text shown, then presses play.
        app.ui.level_dialog.show_start(id, type, number);
        Assert.Equal(price, app.ui.level_dialog.buy_text.text);
        Press("game_level_dialog", "button_play");
    }

    /// <summary>
    /// The level counts as loaded when the current level has that meta id and has started, within
    /// 20 s.
    /// </summary>
    static bool Loaded(string id) => Engine.RunUntil(() => app.instance.current_level != null && app.instance.current_level.meta_level_id == id && app.instance.current_level.game_started, 20f);

    [Fact]
    public void TheLevelDialogPlaysFreeOrForCurrencyOrAnAdButNotUnpaid() => Run((server, u) =>
    {
        // The in-app level gets an unpaid store answer, so the error shows and no level loads.
        Play("5", "challenge", "0", "$0.99");  // in-app: the store answers unpaid
        Assert.Equal("Ooops! Something went wrong!", app.ui.minierror.text.text);
        Assert.Null(app.instance.current_level);

        u.CampaignLevel = 2;
        u.Wallet["cash"] = 150;
        Sync(() => vars.cash() == 150);
        // The story level costs 100, so cash on the server goes from 150 to 50.
        Play("2", "story", "2", "100");
        Assert.True(Loaded("2"));
        Assert.Equal(50, u.Wallet["cash"]);

        // An ad level and a free level each load after play.
        Play("3", "challenge", "0", "WATCH AD");
        Assert.True(Loaded("3"));
        Play("1", "story", "1", "PLAY");
        Assert.True(Loaded("1"));
    });

    [Fact]
    public void AnInboxLinkOpensWithTheUsersValuesGrantsItsProductAndReportsTheBroadcast() => Run((server, u) =>
    {
        // The message's --username-- and --usertoken-- placeholders must be replaced with the
        // user's values.
        u.Message = JsonNode.Parse("{\"subject\":\"News\",\"body\":\"Hi --username--\",\"action\":\"url\",\"url\":\"https://example.org/?u=--usertoken--\","
            + "\"product_id\":\"40\",\"broadcast_id\":\"7\",\"important\":\"1\",\"created\":\"2024-01-02 03:04:05\"}").AsObject();
        TestLevel.Ping();
        Assert.True(Engine.RunUntil(() => app.ui.message.rend.gameObject.activeSelf, 10f));
        // The body shows the user's name in place of --username--.
        Assert.Equal("Hi " + u.Name, app.ui.message.message_body.text);
        Assert.Equal("OPEN LINK", app.ui.message.buy_text.text);
        Press("game_message", "button_action");
        // The action opens the link with the user token filled in and grants product 40, shown as
        // 100 Cash.
        Assert.Equal("https://example.org/?u=" + u.UserToken, Engine.OpenedUrls.Last());
        Assert.Equal("100 Cash", app.ui.product_window.header.text);
        Sync(() => u.Events.ContainsKey("broadcast.action 7"));
        // Showing the message reported one view; the action report arrives on the next sync, and
        // the message is then cleared.
        Assert.Equal(1, u.Events["broadcast.view 7"]);
        Assert.Equal("", vars.message());
    });

    [Fact]
    public void FacebookConnectSendsTheIdAndNameAndAShareReportsItsResult() => Run((server, u) =>
    {
        u.Message = JsonNode.Parse("{\"subject\":\"Connect\",\"action\":\"facebook_connect\",\"product_id\":\"41\",\"created\":\"2024-01-02 03:04:05\"}").AsObject();
        TestLevel.Ping();
        // A facebook_connect message shows the Facebook button instead of the plain action.
        Assert.True(Engine.RunUntil(() => app.ui.message.message_facebook_button.activeInHierarchy, 10f));
        Press("game_message", "button_action");
        // Connecting sends the Facebook id and name to the server, and the profile takes the name;
        // product 41 shows as 5 Gold.
        Assert.True(Engine.RunUntil(() => u.FacebookId == FB.UserId, 10f));
        Assert.Equal(FB.UserName, u.Name);
        Engine.RunFor(1f);
        Assert.Equal(FB.UserName, app.ui.profile_player_username.text);
        Assert.Equal("5 Gold", app.ui.product_window.header.text);

        u.Message = JsonNode.Parse("{\"subject\":\"Share\",\"action\":\"facebook_share\",\"url\":\"https://example.org/\",\"product_id\":\"42\",\"created\":\"2024-01-03 03:04:05\"}").AsObject();
        TestLevel.Ping();
        // A share message labels its button SHARE; pressing it grants product 42, shown as 1 Star,
        // and clears the message.
        Assert.True(Engine.RunUntil(() => app.ui.message.buy_text.text == "SHARE" && app.ui.message.rend.gameObject.activeSelf, 10f));
        Press("game_message", "button_action");
        Assert.Equal("1 Star", app.ui.product_window.header.text);
        Assert.Equal("", vars.message());

        // a sign-in that fails answers the login's caller too
        bool? connected = null;
        // IsInitialized is set through reflection so the login path fails.
        var init = typeof(FB).GetProperty("IsInitialized");
        init.SetValue(null, false);  // the sign-in dialog cannot open
        try
        {
            // The login callback must still be called, with false.
            app.facebook.login(ok => connected = ok);
            Engine.RunFor(1f);
        }
        finally { init.SetValue(null, true); }
        Assert.False(connected);
    });

    [Fact]
    public void TheAudioSettingCyclesThroughItsThreeStates() => Run((server, u) =>
    {
        // Each press moves the setting on one state; the icon, the music volume and the listener
        // volume are recorded after each.
        var audio = app.audioManager;
        var seen = new List<(bool, float, float)>();
        for (int i = 0; i < 3; i++)
        {
            Press("game_audio_manager", "button_clicked");
            seen.Add((audio.button_audio_1.activeSelf, audio.source_music.volume, AudioListener.volume));
        }
        // from 1 (music on): 2 music off, 3 all off, 1 again
        Assert.Equal(new[] { (false, 0f, 0.5f), (false, 0f, 0f), (true, 0.1f, 0.5f) }, seen);
        // After three presses the setting is back at 1, the state it started from.
        Assert.Equal(1, vars.sound());
    });

    [Fact]
    public void AnAdminTogglesTheUiAndLogsTheDeviceInfo() => Run((server, u) =>
    {
        server.Admin = true;
        // The server marks the user as admin, which the app picks up on sync.
        Sync(() => app.admin);
        // U hides the UI (alpha 0) and a second U shows it again (alpha 1).
        Engine.KeyDown(KeyCode.U);
        Engine.RunFor(0.1f);
        Assert.Equal(0f, app.ui.ui_canvas_group.alpha);
        Engine.KeyDown(KeyCode.U);
        Engine.RunFor(0.1f);
        Assert.Equal(1f, app.ui.ui_canvas_group.alpha);

        // Clearing Info shows that the upload below comes from this press.
        u.Info = null;
        Press("app", "AdminLogOpen");
        // Info writes the device details into the log window and also uploads them to the server's
        // user record.
        Press("app", "AdminLogInfo");
        Assert.True(app.instance.AdminLogObject.activeSelf);
        Assert.Contains("SystemInfo/deviceModel", app.instance.AdminLogText.text);
        Assert.True(Engine.RunUntil(() => u.Info != null, 10f));
        Assert.Contains("SystemInfo/deviceModel", u.Info);
        // Closing hides the window and empties its text.
        Press("app", "AdminLogClose");
        Assert.False(app.instance.AdminLogObject.activeSelf);
        Assert.Equal("", app.instance.AdminLogText.text);
    });
}
