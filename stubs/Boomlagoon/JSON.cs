// Stands in for the Boomlagoon JSON library: JSONObject/JSONArray/JSONValue, a parser and a writer.
// String contents are kept as written (no unescaping when read, no escaping when written): callers escape with helper.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Boomlagoon.JSON
{
    public enum JSONValueType { String, Number, Object, Array, Boolean, Null }

    public class JSONValue
    {
        public JSONValueType Type { get; private set; }
        public string Str { get; set; }
        public double Number { get; set; }
        public JSONObject Obj { get; set; }
        public JSONArray Array { get; set; }
        public bool Boolean { get; set; }

        public JSONValue(JSONValueType type) { Type = type; }
        public JSONValue(string str) { Type = JSONValueType.String; Str = str; }
        public JSONValue(double number) { Type = JSONValueType.Number; Number = number; }
        public JSONValue(bool boolean) { Type = JSONValueType.Boolean; Boolean = boolean; }
        public JSONValue(JSONObject obj) { if (obj == null) Type = JSONValueType.Null; else { Type = JSONValueType.Object; Obj = obj; } }
        public JSONValue(JSONArray array) { if (array == null) Type = JSONValueType.Null; else { Type = JSONValueType.Array; Array = array; } }

        public static implicit operator JSONValue(string str) { return new JSONValue(str); }
        public static implicit operator JSONValue(double number) { return new JSONValue(number); }
        public static implicit operator JSONValue(bool boolean) { return new JSONValue(boolean); }
        public static implicit operator JSONValue(JSONObject obj) { return new JSONValue(obj); }
        public static implicit operator JSONValue(JSONArray array) { return new JSONValue(array); }

        public override string ToString()
        {
            switch (Type)
            {
                case JSONValueType.String: return "\"" + Str + "\"";
                case JSONValueType.Number: return Number.ToString(CultureInfo.InvariantCulture);
                case JSONValueType.Object: return Obj.ToString();
                case JSONValueType.Array: return Array.ToString();
                case JSONValueType.Boolean: return Boolean ? "true" : "false";
                default: return "null";
            }
        }
    }

    public class JSONArray : IEnumerable<JSONValue>
    {
        readonly List<JSONValue> values = new List<JSONValue>();

        public void Add(JSONValue value) { values.Add(value); }
        public JSONValue this[int index] { get { return values[index]; } set { values[index] = value; } }
        public int Length { get { return values.Count; } }

        public IEnumerator<JSONValue> GetEnumerator() { return values.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(values[i] == null ? "null" : values[i].ToString());
            }
            return sb.Append(']').ToString();
        }
    }

    public class JSONObject : IEnumerable<KeyValuePair<string, JSONValue>>
    {
        // Keys keep the order in which they were added.
        readonly List<KeyValuePair<string, JSONValue>> pairs = new List<KeyValuePair<string, JSONValue>>();

        int IndexOf(string key)
        {
            for (int i = 0; i < pairs.Count; i++) if (pairs[i].Key == key) return i;
            return -1;
        }

        // Adding a key that is already there replaces its value in place.
        public void Add(string key, JSONValue value)
        {
            int i = IndexOf(key);
            var pair = new KeyValuePair<string, JSONValue>(key, value);
            if (i < 0) pairs.Add(pair); else pairs[i] = pair;
        }

        public JSONValue this[string key] { get { return GetValue(key); } set { Add(key, value); } }
        public bool ContainsKey(string key) { return IndexOf(key) >= 0; }
        public JSONValue GetValue(string key) { int i = IndexOf(key); return i < 0 ? null : pairs[i].Value; }

        /// <summary>
        /// A missing key gives "" here with nothing logged; Boomlagoon also returns an empty
        /// string, but logs an error first.
        /// </summary>
        public string GetString(string key) { JSONValue v = GetValue(key); return v == null ? "" : v.Str; }
        /// <summary>
        /// A missing key gives 0 in this stub and nothing is logged; Boomlagoon logs an error and
        /// returns double.NaN.
        /// </summary>
        public double GetNumber(string key) { JSONValue v = GetValue(key); return v == null ? 0 : v.Number; }
        public bool GetBoolean(string key) { JSONValue v = GetValue(key); return v != null && v.Boolean; }
        public JSONObject GetObject(string key) { JSONValue v = GetValue(key); return v == null ? null : v.Obj; }
        public JSONArray GetArray(string key) { JSONValue v = GetValue(key); return v == null ? null : v.Array; }

        public IEnumerator<KeyValuePair<string, JSONValue>> GetEnumerator() { return pairs.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("{");
            for (int i = 0; i < pairs.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(pairs[i].Key).Append("\":");
                sb.Append(pairs[i].Value == null ? "null" : pairs[i].Value.ToString());
            }
            return sb.Append('}').ToString();
        }

        /// Parses a JSON object; null when the text is not exactly one valid object.
        public static JSONObject Parse(string text)
        {
            if (text == null) return null;
            int pos = 0;
            JSONValue value = Parser.Value(text, ref pos);
            if (value == null || value.Type != JSONValueType.Object) return null;
            Parser.Skip(text, ref pos);
            return pos == text.Length ? value.Obj : null;
        }
    }

    static class Parser
    {
        public static void Skip(string s, ref int p)
        {
            while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
        }

        // Returns null on a syntax error.
        public static JSONValue Value(string s, ref int p)
        {
            Skip(s, ref p);
            if (p >= s.Length) return null;
            char c = s[p];
            if (c == '{') return Object(s, ref p);
            if (c == '[') return Array(s, ref p);
            if (c == '"') { string str = Str(s, ref p); return str == null ? null : new JSONValue(str); }
            if (Word(s, ref p, "true")) return new JSONValue(true);
            if (Word(s, ref p, "false")) return new JSONValue(false);
            if (Word(s, ref p, "null")) return new JSONValue(JSONValueType.Null);
            return Number(s, ref p);
        }

        static bool Word(string s, ref int p, string word)
        {
            if (string.CompareOrdinal(s, p, word, 0, word.Length) != 0) return false;
            p += word.Length;
            return true;
        }

        // The raw text between the quotes; a backslash keeps the next character inside the string.
        static string Str(string s, ref int p)
        {
            int start = ++p;
            while (p < s.Length)
            {
                if (s[p] == '\\') p += 2;
                else if (s[p] == '"') { p++; return s.Substring(start, p - 1 - start); }
                else p++;
            }
            return null;
        }

        static JSONValue Number(string s, ref int p)
        {
            int start = p;
            while (p < s.Length && "+-0123456789.eE".IndexOf(s[p]) >= 0) p++;
            double d;
            if (p == start || !double.TryParse(s.Substring(start, p - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
            return new JSONValue(d);
        }

        static JSONValue Object(string s, ref int p)
        {
            JSONObject obj = new JSONObject();
            p++;
            Skip(s, ref p);
            if (p < s.Length && s[p] == '}') { p++; return new JSONValue(obj); }
            while (true)
            {
                Skip(s, ref p);
                if (p >= s.Length || s[p] != '"') return null;
                string key = Str(s, ref p);
                if (key == null) return null;
                Skip(s, ref p);
                if (p >= s.Length || s[p] != ':') return null;
                p++;
                JSONValue value = Value(s, ref p);
                if (value == null) return null;
                obj.Add(key, value);
                Skip(s, ref p);
                if (p >= s.Length) return null;
                if (s[p] == ',') { p++; continue; }
                if (s[p] == '}') { p++; return new JSONValue(obj); }
                return null;
            }
        }

        static JSONValue Array(string s, ref int p)
        {
            JSONArray array = new JSONArray();
            p++;
            Skip(s, ref p);
            if (p < s.Length && s[p] == ']') { p++; return new JSONValue(array); }
            while (true)
            {
                JSONValue value = Value(s, ref p);
                if (value == null) return null;
                array.Add(value);
                Skip(s, ref p);
                if (p >= s.Length) return null;
                if (s[p] == ',') { p++; continue; }
                if (s[p] == ']') { p++; return new JSONValue(array); }
                return null;
            }
        }
    }
}
