using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using Xunit;

public class JsonParserTests
{
    [Fact]
    public void ParsesServerReplyWithNestedValuesAndRawStrings()
    {
        string reply = "{ \"success\": true, \"usercash\": 1500, \"servertime\": 1700000000,\n"
            + " \"userboosters\": {\"terminator\": 3, \"duplicator\": 2.9},\n"
            + " \"permissions\": [\"admin\", \"\"], \"userhero\": null,\n"
            + " \"usermessage\": \"{\\\"subject\\\":\\\"Hi \\\\ there\\\"}\", \"force\": -1.5e1, \"dir\": \"c:\\\\\" }";
        JSONObject json = JSONObject.Parse(reply);

        Assert.True(json.GetBoolean("success"));
        Assert.Equal(1500, (int)json.GetNumber("usercash"));
        Assert.Equal(1700000000, (int)json.GetNumber("servertime"));
        Assert.Equal(-15.0, json.GetNumber("force"));
        Assert.Equal(new[] { "terminator", "duplicator" }, json.GetObject("userboosters").Select(p => p.Key));
        Assert.Equal(2, (int)json.GetObject("userboosters")["duplicator"].Number);
        Assert.Equal(2, json.GetArray("permissions").Length);
        Assert.Equal("admin", json.GetArray("permissions")[0].Str);
        Assert.Equal(JSONValueType.Null, json["userhero"].Type);
        // the text between the quotes comes back as written, escapes included
        Assert.Equal("{\\\"subject\\\":\\\"Hi \\\\ there\\\"}", json.GetString("usermessage"));
        Assert.Equal("c:\\\\", json.GetString("dir"));
        Assert.False(json.ContainsKey("missing"));
        Assert.Null(json.GetObject("missing"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{")]
    [InlineData("{\"a\":}")]
    [InlineData("{\"a\":1,}")]
    [InlineData("{\"a\":\"open}")]
    [InlineData("{\"a\":1} tail")]
    [InlineData("[1,2]")]
    public void BadInputGivesNull(string text)
    {
        Assert.Null(JSONObject.Parse(text));
    }

    [Fact]
    public void WrittenTextParsesBackTheSame()
    {
        JSONArray rows = new JSONArray();
        rows.Add("row\\\"one");
        rows.Add(new JSONObject { { "team", -1 }, { "force", 0.25 }, { "done", false } });
        JSONObject meta = new JSONObject { { "level_id", 12 }, { "level_type", "story" } };
        JSONObject json = new JSONObject { { "meta", meta }, { "rows", rows }, { "error", true } };

        string text = json.ToString();
        JSONObject back = JSONObject.Parse(text);

        Assert.Equal("{\"meta\":{\"level_id\":12,\"level_type\":\"story\"},\"rows\":[\"row\\\"one\",{\"team\":-1,\"force\":0.25,\"done\":false}],\"error\":true}", text);
        Assert.Equal(text, back.ToString());
        Assert.Equal("row\\\"one", back.GetArray("rows")[0].Str);
        Assert.Equal(0.25, back.GetArray("rows")[1].Obj.GetNumber("force"));
    }
}
