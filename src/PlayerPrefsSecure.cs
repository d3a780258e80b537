using UnityEngine;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// PlayerPrefs that are not plain text: the key is stored hashed and the value packed, followed by
/// a signature over key and value. A value edited by hand (or moved to another key) reads as
/// missing.
/// </summary>
public static class PlayerPrefsSecure
{
	private static byte[] mac_key;

	/// <summary>
	/// Makes the signing key once. Every other call runs it too, so nothing reads before it.
	/// </summary>
	public static void Init()
	{
		if (mac_key != null) return;
		mac_key = SHA256.HashData(Encoding.UTF8.GetBytes("game.prefs.secure.v1"));
	}

	public static int GetInt(string key)
	{
		int val;
		int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out val);
		return val;
	}

	public static void SetInt(string key, int val)
	{
		SetString(key, val.ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Missing or edited values give "".
	/// </summary>
	public static string GetString(string key)
	{
		string stored = PlayerPrefs.GetString(hash_key(key));
		int dot = stored.LastIndexOf('.');
		if (dot < 0 || stored.Substring(dot + 1) != sign(key, stored.Substring(0, dot))) return "";
		return helper.unpackdata(stored.Substring(0, dot));
	}

	public static void SetString(string key, string val)
	{
		string packed = helper.packdata(val ?? "");
		PlayerPrefs.SetString(hash_key(key), packed + "." + sign(key, packed));
	}

	public static void Save()
	{
		PlayerPrefs.Save();
	}

	private static string hash_key(string key)
	{
		return "s" + sign("key", key).Substring(0, 24);
	}

	private static string sign(string key, string body)
	{
		Init();
		return Convert.ToHexString(HMACSHA256.HashData(mac_key, Encoding.UTF8.GetBytes(key + "\0" + body))).ToLowerInvariant();
	}
}
