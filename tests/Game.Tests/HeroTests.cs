/*
 * Tests game_hero in three ways: its conversion of encoded JSON into a Hashtable, a consumed
 * product's hero rewards appearing on the hero of the next loaded level, and the hero data stored
 * on the server after sign-in. The last two run inside TestLevel.Run, which hands them the
 * GameServer whose user records the assertions read.
 */
using System.Collections;
using System.Linq;
using Boomlagoon.JSON;
using Server;
using UnityEngine;
using Xunit;

// game_hero: kept as JSON, changed by rewards, put on a level's hero tile, synced with the server.
public class HeroTests
{
    [Fact]
    public void JsonToHashReadsBackTheEncodedHero()
    {
        Engine.Reset();
        // Engine.Reset comes first, so the component is added to a fresh "app" object.
        var hero = new GameObject("app").AddComponent<game_hero>();
        var data = new Hashtable { { "model", "Soldier_a_b_c_d_none_Handgun" }, { "entity_health", 12 }, { "entity_weapon_type", "bullet" }, { "entity_weapon_range_max", 3 } };
        var back = hero.json_to_hash(helper.json_encode(data));
        // Checking the count and then each value by key with Equals also checks types, so
        // entity_health must come back as the int 12.
        Assert.Equal(data.Count, back.Count);
        foreach (DictionaryEntry e in data) Assert.Equal(e.Value, back[e.Key]);
    }

    [Fact]
    public void ARewardReachesTheHeroOfTheNextLevel() => TestLevel.Run(_ =>
    {
        var product = new game_product();
        // The product gives hero health 42 and a missile weapon with range_max 5 and model
        // RocketLauncher.
        product.load_by_json(JSONObject.Parse("{\"id\":1,\"platform_android\":true,\"value_hero_health\":42,\"value_hero_weapon\":"
            + "{\"model\":\"RocketLauncher\",\"type\":\"missile\",\"mode\":\"damage\",\"range_min\":2,\"range_max\":5,\"force_min\":3,\"force_max\":6,\"explode_radius\":1}}"));
        // Consuming the product before the level loads means the level's hero is built with the
        // rewards.
        product.consume();
        var level = TestLevel.Load();
        // Exactly one hero may be alive on the board.
        var hero = level.level_entities.Single(e => e.hero && e.alive);
        Assert.Equal(42, (int)hero.entity_health_full);
        Assert.Equal("missile", hero.entity_weapon_type.GetValue());
        Assert.Equal(5, (int)hero.entity_weapon_range_max);
        // The weapon model is stored as the custom prop obj_weapon rather than as a field.
        Assert.Equal("RocketLauncher", hero.custom.get_prop("obj_weapon"));
    });

    [Fact]
    public void AppSyncPostsTheHero() => TestLevel.Run(server =>
    {
        // a new account: the initUser reply carries app_sync
        var stored = server.Users.Values.Single().Hero;
        Assert.NotNull(stored);
        // Each field that GetHero returns is compared as text with the server's stored copy, read
        // through GameServer.S.
        foreach (DictionaryEntry e in app.hero.GetHero())
            Assert.Equal(e.Value.ToString(), GameServer.S(stored, (string)e.Key));
    });
}
