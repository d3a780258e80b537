/*
 * Checks the helper routines the game uses for packed data, JSON text and stored settings, plus
 * the value semantics of safe_int and safe_string. The packing and escaping tests push the same
 * sample strings through each encoder and back. They also wrap the encoded form in JSON text
 * parsed by JSONObject, so a value must survive being carried inside a JSON string. The
 * PlayerPrefsSecure test points Engine.PersistentDataPath at a fresh temp folder and calls
 * Engine.Reset between writing and reading, so every value it checks must come back from the file.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Boomlagoon.JSON;
using UnityEngine;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// Each sample stresses the encoders in a different way: embedded JSON with escaped quotes and
    /// non-ASCII letters; newline, CRLF, tab and the control characters U+0001 and U+001F; the ^@^
    /// sequence beside a backslash and a slash; and a single character for the shortest input.
    /// </summary>
    static readonly string[] Texts = {
        "{\"action\":\"user.init\",\"name\":\"Zoë \\\"Z\\\" ☃\"}", "line1\nline2\r\n\ttab\u0001\u001f", "^@^ back\\slash /", "x",
    };

    [Fact]
    public void PackDataRoundTripsAsOneJsonSafeAsciiLine()
    {
        foreach (string text in Texts)
        {
            string packed = helper.packdata(text);
            // The packed form must be at least one printable ASCII character from '!' (0x21) to
            // '~' (0x7e), so it has no spaces, control characters or line breaks and stays on one
            // line.
            Assert.Matches("^[\\x21-\\x7e]+$", packed);
            // With no ^@^, quotes or backslashes, the packed text can go between JSON quotes
            // unescaped, which the parse check below depends on.
            Assert.DoesNotContain("^@^", packed);
            Assert.DoesNotContain("\"", packed);
            Assert.DoesNotContain("\\", packed);
            Assert.Equal(text, helper.unpackdata(packed));
            // Putting the packed text inside a JSON string literal and parsing it must hand back
            // the same packed text, so unpacking still restores the original.
            Assert.Equal(text, helper.unpackdata(JSONObject.Parse("{\"d\":\"" + packed + "\"}").GetString("d")));
        }
        // Input that is not packed output gives an empty string: null, empty, raw JSON, text with
        // a space and '!', and short fragments.
        foreach (string bad in new[] { null, "", "{\"a\":1}", "not packed!", "=A", "//79" })
            Assert.Equal("", helper.unpackdata(bad));
    }

    [Fact]
    public void JsonEscapeIsUndoneByUnescapeThroughJsonText()
    {
        foreach (string text in Texts)
        {
            string escaped = helper.json_escape(text);
            // No raw character below 0x20 may remain after escaping, so the result can sit inside
            // a JSON string.
            Assert.DoesNotMatch("[\\x00-\\x1f]", escaped);
            Assert.Equal(text, helper.json_unescape(escaped));
            // the game's path: escaped into a log row, written, read back, unescaped
            string row = helper.json_encode(new Hashtable { { "text", escaped }, { "team", -1 } });
            // The escaped text is encoded again as a value in a row, parsed, read with json_string
            // and only then unescaped, and it must still equal the original.
            Assert.Equal(text, helper.json_unescape(helper.json_string(JSONObject.Parse(row), "text")));
        }
        // A null input escapes to an empty string instead of throwing.
        Assert.Equal("", helper.json_escape(null));
        Assert.Equal("a\\q \\u12 end\\", helper.json_unescape("a\\q \\u12 end\\"));
    }

    [Fact]
    public void JsonReadsConvertValuesAsTheGameReadsThem()
    {
        // One object holds each value shape the readers meet: a string, an integer, a float, a
        // numeric string, a nested object with an array, booleans, the string "0", the string
        // "true", a decimal written as a string, and null.
        JSONObject json = JSONObject.Parse("{\"s\":\"txt\",\"n\":12,\"f\":2.5,\"ns\":\"7\",\"o\":{\"a\":1,\"b\":[true]},"
            + "\"t\":true,\"no\":false,\"one\":1,\"zero\":\"0\",\"ts\":\"true\",\"d\":\"0.57\",\"nul\":null}");

        Assert.Equal("txt", helper.json_string(json, "s"));
        // For non-strings, json_string returns their JSON text: the number 12 gives "12", and the
        // object gives its compact JSON.
        Assert.Equal("12", helper.json_string(json, "n"));
        Assert.Equal("2.5", helper.json_string(json, "f"));
        Assert.Equal("{\"a\":1,\"b\":[true]}", helper.json_string(json, "o"));
        // A null value, a missing key and a null object all give an empty string.
        Assert.Equal("", helper.json_string(json, "nul"));
        Assert.Equal("", helper.json_string(json, "missing"));
        Assert.Equal("", helper.json_string(null, "s"));

        // json_int parses the numeric string "7" and turns the float 2.5 into 2. A non-numeric
        // string or a missing key gives 0.
        Assert.Equal(new[] { 12, 7, 2, 0, 0 }, new[] { "n", "ns", "f", "s", "missing" }.Select(k => helper.json_int(json, k)));
        // json_bool treats true, the number 1 and the string "true" as true. It treats false, the
        // string "0" and a missing key as false.
        Assert.Equal(new[] { true, false, true, false, true, false }, new[] { "t", "no", "one", "zero", "ts", "missing" }.Select(k => helper.json_bool(json, k)));
        // The string "0.57" becomes exactly 0.57m, with no float rounding.
        Assert.Equal(0.57m, helper.json_decimal(json, "d"));
        Assert.Equal(2.5m, helper.json_decimal(json, "f"));

        // json_encode must write a decimal, a negative int, a string and a nested Hashtable so
        // that the typed readers get each one back.
        string encoded = helper.json_encode(new Hashtable { { "force", 0.57m }, { "team", -1 }, { "by", "server" }, { "hero", new Hashtable { { "model", "Soldier" } } } });
        JSONObject back = JSONObject.Parse(encoded);
        Assert.Equal(0.57m, helper.json_decimal(back, "force"));
        Assert.Equal(-1, helper.json_int(back, "team"));
        Assert.Equal("server", helper.json_string(back, "by"));
        // The nested Hashtable comes back as a nested object reached through GetObject.
        Assert.Equal("Soldier", helper.json_string(back.GetObject("hero"), "model"));
    }

    [Fact]
    public void SecurePrefsSurviveReloadAndRefuseEditedValues()
    {
        // A unique folder means the directory holds only this test's prefs file, which the
        // Single() lookup below depends on.
        string dir = Path.Combine(Path.GetTempPath(), "prefs-secure-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // The data path is set before Reset and Init, so the prefs file is created in the temp
        // folder.
        Engine.PersistentDataPath = dir;
        Engine.Reset();

        PlayerPrefsSecure.Init();
        PlayerPrefsSecure.SetString("apptoken", "ab-cd");
        PlayerPrefsSecure.SetInt("cash", 1500);
        PlayerPrefsSecure.Save();
        // Resetting after Save drops in-memory state, so the reads below have to load what Save
        // wrote.
        Engine.Reset();

        Assert.Equal("ab-cd", PlayerPrefsSecure.GetString("apptoken"));
        Assert.Equal(1500, PlayerPrefsSecure.GetInt("cash"));
        // Keys that were never set read as "" and 0.
        Assert.Equal("", PlayerPrefsSecure.GetString("missing"));
        Assert.Equal(0, PlayerPrefsSecure.GetInt("missing"));

        // nothing readable on disk; then one character of each stored value changed by hand
        string file = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single();
        string text = File.ReadAllText(file);
        // Neither the key names nor the values may appear in plain text in the file.
        Assert.DoesNotContain("apptoken", text);
        Assert.DoesNotContain("ab-cd", text);
        Assert.DoesNotContain("1500", text);
        // one entry a line, the long value last: change one base64 letter of it (not one of a %XX escape)
        string[] lines = File.ReadAllLines(file);
        // Each line is one entry, and every entry gets exactly one changed character.
        for (int l = 0; l < lines.Length; l++)
        {
            char[] c = lines[l].ToCharArray();
            // The search starts three quarters of the way into the line, inside the value (a
            // 40-character line starts at index 30). It then moves forward past non-alphanumerics
            // and past the two characters after a '%', so a %XX escape is left intact.
            int i = c.Length * 3 / 4;
            while (!char.IsLetterOrDigit(c[i]) || c[i - 1] == '%' || c[i - 2] == '%') i++;
            // Swapping between 'A' and 'B' always changes the character, whatever it was.
            c[i] = c[i] == 'A' ? 'B' : 'A';
            lines[l] = new string(c);
        }
        File.WriteAllLines(file, lines);
        // A reset makes the next reads load the edited file.
        Engine.Reset();

        // Entries that were changed by hand read as the missing defaults, "" and 0.
        Assert.Equal("", PlayerPrefsSecure.GetString("apptoken"));
        Assert.Equal(0, PlayerPrefsSecure.GetInt("cash"));
    }

    [Fact]
    public void SafeValuesCompareByValue()
    {
        // Implicit conversions run both ways, from int into safe_int and back to int.
        safe_int a = 100;
        safe_int b = 100;
        int plain = a;
        // Equality works between two safe_int values and with a plain int on either side of the
        // operator.
        Assert.True(a == b && a == 100 && 100 == a && a != 99 && plain == 100);
        // Equal values give equal hash codes, so safe_int keys behave by value in hashed
        // collections.
        Assert.True(a.Equals(b) && a.Equals(100) && a.GetHashCode() == b.GetHashCode());
        Assert.Equal("100", a.ToString());
        // Adding 1 to a goes through the int conversion and gives 101.
        Assert.Equal(101, a + 1);

        safe_string s = "none";
        safe_string t = "none";
        string str = s;
        Assert.True(s == t && s == "none" && "none" == s && s != "melee" && str == "none");
        Assert.True(s.Equals(t) && s.Equals("none"));
        Assert.Equal("none", s.ToString());
        Assert.Equal("none", s.GetValue());
        // A default safe_int reads as 0.
        Assert.Equal(0, default(safe_int).GetValue());
    }
}
