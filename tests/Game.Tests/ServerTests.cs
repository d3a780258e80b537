// The server stand-in's rules that jobs rest on (store, daily bonus, spins, online battle), asked the way the game asks.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Server;
using UnityEngine;
using Xunit;
using static TestLevel;

public class ServerTests : IDisposable
{
    readonly GameServer server = new GameServer(0, Server.Program.FindData());
    readonly HttpClient http = new HttpClient();

    public ServerTests() { server.Start(); }

    public void Dispose() { server.Stop(); http.Dispose(); }

    // one request as app.call sends it: the packed JSON in the form field "data"
    JsonObject Post(string token, string action, params string[] fields)
    {
        var data = new JsonObject { ["action"] = action, ["apptoken"] = token, ["platform"] = "android" };
        for (int i = 0; i < fields.Length; i += 2) data[fields[i]] = fields[i + 1];
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["data"] = helper.packdata(data.ToJsonString()) });
        var text = http.PostAsync(server.Address + server.ServicePath, form).Result.Content.ReadAsStringAsync().Result;
        return JsonNode.Parse(helper.unpackdata(text)).AsObject();
    }

    string SignIn() => (string)Post("", "initUser")["apptoken"];

    static string Got(string product_id) => "{\"type\":\"get_product\",\"product_id\":\"" + product_id + "\"}[queue]";

    [Fact]
    public void BuyTakesTheCostOrIsRefused()
    {
        string t = SignIn();
        var r = Post(t, "buy.product", "product_id", "10");  // 500 cash for 10 gold, with no gold
        Assert.False((bool)r["success"]);
        Assert.Equal(0, (int)r["usercash"]);
        Assert.Equal(20, (int)Post(t, "ping", "queue", Got("2"))["usergold"]);  // day 2 of the bonus: 20 gold
        r = Post(t, "buy.product", "product_id", "10");
        Assert.True((bool)r["success"]);
        Assert.Equal(10, (int)r["usergold"]);
        Assert.Equal(500, (int)r["usercash"]);
        Assert.False((bool)Post(t, "buy.product", "product_id", "12")["success"]);  // in-app: no receipt to check
        Assert.False((bool)Post(t, "buy.product", "product_id", "11", "ad", "skipped")["success"]);
        Assert.Equal(600, (int)Post(t, "buy.product", "product_id", "11", "ad", "finished")["usercash"]);
        r = Post(t, "buy.level", "product_id", "30", "level_id", "2");  // the bridge costs 100 cash
        Assert.True((bool)r["success"]);
        Assert.Equal(500, (int)r["usercash"]);
    }

    [Fact]
    public void DailyBonusFollowsTheStreak()
    {
        string t = SignIn();
        var r = Post(t, "use.day");
        Assert.Equal("product-1", (string)r["product_code"]);
        Assert.Equal(1, (int)r["userdays"]);
        Assert.False((bool)Post(t, "use.day")["success"]);  // not before the next claim time
        server.Clock = TimeSpan.FromHours(25);
        r = Post(t, "use.day");
        Assert.Equal("product-2", (string)r["product_code"]);
        Assert.Equal(2, (int)r["userdays"]);
        server.Clock = TimeSpan.FromDays(4);  // more than a day late: day 1 again
        r = Post(t, "use.day");
        Assert.Equal("product-1", (string)r["product_code"]);
        Assert.Equal(1, (int)r["userdays"]);
    }

    [Fact]
    public void SpinUsesASpinAndPicksAPrize()
    {
        string t = SignIn();
        Assert.False((bool)Post(t, "use.spins", "use_units", "1")["success"]);
        Assert.Equal(3, (int)Post(t, "ping", "queue", Got("1"))["userspins"]);  // day 1 of the bonus: 3 spins
        var r = Post(t, "use.spins", "use_units", "1");
        Assert.True((bool)r["success"]);
        Assert.Equal(2, (int)r["userspins"]);
        Assert.Contains((string)r["product_code"], new[] { "product-40", "product-41", "product-42", "product-43", "product-44" });
    }

    [Fact]
    public void RelayPassesMessagesAndTellsWhoLeft()
    {
        using var a = Join("a");
        Assert.Equal("room.create", (string)Read(a)["type"]);
        using var b = Join("b");
        var join = Read(b);
        Assert.Equal("room.join", (string)join["type"]);
        Assert.Equal("1", (string)join["room"]["props"]["host_team"]);
        Assert.Equal("room.ready", (string)Read(a)["type"]);
        Assert.Equal("room.ready", (string)Read(b)["type"]);
        Write(a, new JsonObject { ["type"] = "message", ["data"] = "{\"action\":\"entity.move\"}" });
        Assert.Equal("{\"action\":\"entity.move\"}", (string)Read(b)["data"]);
        b.Close();
        var left = Read(a);
        Assert.Equal("user.left", (string)left["type"]);
        Assert.Equal("b", (string)left["user"]["name"]);
    }

    TcpClient Join(string name)
    {
        var c = new TcpClient(server.TcpHost, server.TcpPort) { ReceiveTimeout = 5000 };
        Write(c, new JsonObject { ["type"] = "user.set", ["name"] = "name", ["value"] = name });
        Write(c, new JsonObject { ["type"] = "room.enter", ["name"] = "battle_4_1", ["max_users"] = 2, ["prop_name"] = "host_team", ["prop_value"] = "1" });
        return c;
    }

    // through app.call; a queued grant paying for the next buy: LobbyTests' first test
    [Fact]
    public void GameBuyThroughAppCallIsRefusedWhenShort() => Run(_ =>
    {
        string reply = null;
        app.call(new Dictionary<string, string> { ["action"] = "buy.product", ["product_id"] = "10" }, (str, extra) => reply = str);
        Assert.True(Engine.RunUntil(() => reply != null, 10));
        Assert.False((bool)JsonNode.Parse(reply)["success"]);
        Assert.Equal(0, vars.cash());
    }, server);
}
