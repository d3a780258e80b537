using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Boomlagoon.JSON;

/// <summary>
/// Small shared functions: reading JSON values as the game wants them, writing JSON, escaping,
/// url encoding and the packing of the data sent to and read from the server.
/// </summary>
public static class helper
{
	/// <summary>
	/// Missing key or null object gives "". Numbers come as plain digits, objects and arrays as
	/// their JSON text, strings as stored.
	/// </summary>
	public static string json_string(JSONObject json, string key)
	{
		JSONValue val = json_value(json, key);
		if (val == null) return "";

		switch (val.Type)
		{
			case JSONValueType.String: return val.Str ?? "";
			case JSONValueType.Number: return val.Number.ToString(CultureInfo.InvariantCulture);
			case JSONValueType.Null: return "";
			default: return val.ToString();
		}
	}

	/// <summary>
	/// Numbers and numeric strings, cut to int. Anything else gives 0.
	/// </summary>
	public static int json_int(JSONObject json, string key)
	{
		return (int) json_double(json, key);
	}

	/// <summary>
	/// true/false and 1/0, as booleans, numbers or strings.
	/// </summary>
	public static bool json_bool(JSONObject json, string key)
	{
		JSONValue val = json_value(json, key);
		if (val == null) return false;

		if (val.Type == JSONValueType.Boolean) return val.Boolean;
		if (val.Type == JSONValueType.String && val.Str != null && val.Str.Trim().ToLowerInvariant() == "true") return true;
		return json_double(json, key) != 0;
	}

	public static decimal json_decimal(JSONObject json, string key)
	{
		JSONValue val = json_value(json, key);
		decimal d = 0;
		if (val == null) return 0;
		if (val.Type == JSONValueType.Number) return (decimal) val.Number;
		if (val.Type == JSONValueType.String) decimal.TryParse(val.Str, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
		return d;
	}

	static JSONValue json_value(JSONObject json, string key)
	{
		if (json == null || key == null || !json.ContainsKey(key)) return null;
		return json.GetValue(key);
	}

	static double json_double(JSONObject json, string key)
	{
		JSONValue val = json_value(json, key);
		double d = 0;
		if (val == null) return 0;
		if (val.Type == JSONValueType.Number) return val.Number;
		if (val.Type == JSONValueType.Boolean) return val.Boolean ? 1 : 0;
		if (val.Type == JSONValueType.String) double.TryParse(val.Str, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
		return d;
	}

	/// <summary>
	/// Writes a Hashtable as a JSON object. Strings are written as they are: callers escape them.
	/// </summary>
	public static string json_encode(Hashtable table)
	{
		StringBuilder sb = new StringBuilder();
		json_encode_value(sb, table);
		return sb.ToString();
	}

	static void json_encode_value(StringBuilder sb, object val)
	{
		if (val == null) { sb.Append("null"); return; }
		if (val is string) { sb.Append('"').Append((string) val).Append('"'); return; }
		if (val is bool) { sb.Append((bool) val ? "true" : "false"); return; }

		if (val is IDictionary)
		{
			sb.Append('{');
			bool first = true;
			foreach (DictionaryEntry item in (IDictionary) val)
			{
				if (!first) sb.Append(',');
				first = false;
				sb.Append('"').Append(item.Key).Append("\":");
				json_encode_value(sb, item.Value);
			}
			sb.Append('}');
			return;
		}

		TypeCode code = Convert.GetTypeCode(val);
		if (code >= TypeCode.SByte && code <= TypeCode.Decimal)
		{
			// numbers, in invariant culture
			sb.Append(Convert.ToString(val, CultureInfo.InvariantCulture));
			return;
		}

		sb.Append('"').Append(val.ToString()).Append('"');
	}

	/// <summary>
	/// Escapes ", \ and control characters for a JSON string. json_unescape is its exact inverse.
	/// </summary>
	public static string json_escape(string str)
	{
		if (string.IsNullOrEmpty(str)) return "";

		StringBuilder sb = new StringBuilder(str.Length + 8);
		foreach (char c in str)
		{
			switch (c)
			{
				case '"': sb.Append("\\\""); break;
				case '\\': sb.Append("\\\\"); break;
				case '\n': sb.Append("\\n"); break;
				case '\r': sb.Append("\\r"); break;
				case '\t': sb.Append("\\t"); break;
				case '\b': sb.Append("\\b"); break;
				case '\f': sb.Append("\\f"); break;
				default:
					if (c < ' ') sb.Append("\\u").Append(((int) c).ToString("x4"));
					else sb.Append(c);
					break;
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Reads JSON escapes back. An unknown or broken escape is kept as written.
	/// </summary>
	public static string json_unescape(string str)
	{
		if (string.IsNullOrEmpty(str)) return "";

		StringBuilder sb = new StringBuilder(str.Length);
		for (int i = 0; i < str.Length; i++)
		{
			char c = str[i];
			if (c != '\\' || i + 1 >= str.Length) { sb.Append(c); continue; }

			char n = str[i + 1];
			int code;
			switch (n)
			{
				case '"': sb.Append('"'); break;
				case '\\': sb.Append('\\'); break;
				case '/': sb.Append('/'); break;
				case 'n': sb.Append('\n'); break;
				case 'r': sb.Append('\r'); break;
				case 't': sb.Append('\t'); break;
				case 'b': sb.Append('\b'); break;
				case 'f': sb.Append('\f'); break;
				case 'u':
					if (i + 5 < str.Length && int.TryParse(str.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
					{
						sb.Append((char) code);
						i += 4;
					}
					else sb.Append(c).Append(n);
					break;
				default: sb.Append(c).Append(n); break;
			}
			i++;
		}
		return sb.ToString();
	}

	/// <summary>
	/// Encodes for a URL only when encode is set.
	/// </summary>
	public static string urlencode(string str, bool encode)
	{
		if (str == null) return "";
		return encode ? Uri.EscapeDataString(str) : str;
	}

	/// <summary>
	/// Packs text for the server: UTF-8, base64, reversed. One ASCII line with no "^@^", safe
	/// inside a JSON string.
	/// </summary>
	public static string packdata(string str)
	{
		if (string.IsNullOrEmpty(str)) return "";
		return StringReverse(Convert.ToBase64String(Encoding.UTF8.GetBytes(str)));
	}

	/// <summary>
	/// The inverse of packdata. Text that was not packed gives "".
	/// </summary>
	public static string unpackdata(string str)
	{
		if (string.IsNullOrEmpty(str)) return "";
		try
		{
			byte[] bytes = Convert.FromBase64String(StringReverse(str.Trim()));
			return new UTF8Encoding(false, true).GetString(bytes);
		}
		catch (Exception)
		{
			return "";
		}
	}

	public static string StringReverse(string str)
	{
		if (string.IsNullOrEmpty(str)) return str ?? "";
		char[] chars = str.ToCharArray();
		Array.Reverse(chars);
		return new string(chars);
	}
}
