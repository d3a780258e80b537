using UnityEngine;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// PlayerPrefs that are not plain text: the key is stored hashed and the value encrypted with the
/// app key, followed by an HMAC over key and value. A value edited by hand (or moved to another
/// key) reads as missing.
/// </summary>
public static class PlayerPrefsSecure
{
	private const string app_key = "game.prefs.secure.v1";

	private static byte[] aes_key;
	private static byte[] mac_key;

	/// <summary>
	/// Makes the keys once. Every other call runs it too, so nothing reads before it.
	/// </summary>
	public static void Init()
	{
		if (aes_key != null) return;
		mac_key = SHA256.HashData(Encoding.UTF8.GetBytes("mac:" + app_key));
		aes_key = SHA256.HashData(Encoding.UTF8.GetBytes("aes:" + app_key));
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
	/// Missing, edited or unreadable values give "".
	/// </summary>
	public static string GetString(string key)
	{
		Init();
		string stored = PlayerPrefs.GetString(hash_key(key));
		if (string.IsNullOrEmpty(stored)) return "";

		try
		{
			byte[] data = Convert.FromBase64String(stored);
			// iv (16) + at least one block (16) + mac (32)
			if (data.Length < 64) return "";

			byte[] body = new byte[data.Length - 32];
			Buffer.BlockCopy(data, 0, body, 0, body.Length);
			byte[] mac = new byte[32];
			Buffer.BlockCopy(data, body.Length, mac, 0, 32);
			if (!CryptographicOperations.FixedTimeEquals(mac, sign(key, body))) return "";

			using (Aes aes = Aes.Create())
			{
				aes.Key = aes_key;
				byte[] iv = new byte[16];
				Buffer.BlockCopy(body, 0, iv, 0, 16);
				byte[] plain = aes.DecryptCbc(new ReadOnlySpan<byte>(body, 16, body.Length - 16), iv);
				return Encoding.UTF8.GetString(plain);
			}
		}
		catch (Exception)
		{
			return "";
		}
	}

	public static void SetString(string key, string val)
	{
		Init();
		using (Aes aes = Aes.Create())
		{
			aes.Key = aes_key;
			aes.GenerateIV();
			byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(val ?? ""), aes.IV);

			byte[] body = new byte[16 + cipher.Length];
			Buffer.BlockCopy(aes.IV, 0, body, 0, 16);
			Buffer.BlockCopy(cipher, 0, body, 16, cipher.Length);

			byte[] data = new byte[body.Length + 32];
			Buffer.BlockCopy(body, 0, data, 0, body.Length);
			Buffer.BlockCopy(sign(key, body), 0, data, body.Length, 32);

			PlayerPrefs.SetString(hash_key(key), Convert.ToBase64String(data));
		}
	}

	public static void Save()
	{
		PlayerPrefs.Save();
	}

	private static string hash_key(string key)
	{
		byte[] hash = HMACSHA256.HashData(mac_key, Encoding.UTF8.GetBytes("key:" + key));
		return "s" + Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
	}

	private static byte[] sign(string key, byte[] body)
	{
		byte[] name = Encoding.UTF8.GetBytes(key + "\0");
		byte[] all = new byte[name.Length + body.Length];
		Buffer.BlockCopy(name, 0, all, 0, name.Length);
		Buffer.BlockCopy(body, 0, all, name.Length, body.Length);
		return HMACSHA256.HashData(mac_key, all);
	}
}
