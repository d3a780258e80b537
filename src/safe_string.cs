using UnityEngine;
using System;

/// <summary>
/// A string kept masked in memory (each char XOR with a random mask per value). Converts to and
/// from string; compares by value.
/// </summary>
[Serializable]
public struct safe_string
{
	[SerializeField] private string masked;
	[SerializeField] private int mask;

	public safe_string(string val)
	{
		mask = Guid.NewGuid().GetHashCode();
		masked = apply(val, mask);
	}

	public string GetValue()
	{
		return apply(masked, mask);
	}

	// XOR is its own inverse: the same call masks and unmasks.
	private static string apply(string str, int mask)
	{
		if (str == null) return null;
		char[] chars = str.ToCharArray();
		for (int i = 0; i < chars.Length; i++)
		{
			chars[i] = (char) (chars[i] ^ (ushort) (mask + i * 7919));
		}
		return new string(chars);
	}

	public static implicit operator safe_string(string val) { return new safe_string(val); }
	public static implicit operator string(safe_string val) { return val.GetValue(); }

	public static bool operator ==(safe_string a, safe_string b) { return a.GetValue() == b.GetValue(); }
	public static bool operator !=(safe_string a, safe_string b) { return a.GetValue() != b.GetValue(); }
	public static bool operator ==(safe_string a, string b) { return a.GetValue() == b; }
	public static bool operator !=(safe_string a, string b) { return a.GetValue() != b; }
	public static bool operator ==(string a, safe_string b) { return a == b.GetValue(); }
	public static bool operator !=(string a, safe_string b) { return a != b.GetValue(); }

	public override bool Equals(object obj)
	{
		if (obj is safe_string) return GetValue() == ((safe_string) obj).GetValue();
		if (obj is string) return GetValue() == (string) obj;
		return false;
	}

	public override int GetHashCode()
	{
		string val = GetValue();
		return val == null ? 0 : val.GetHashCode();
	}

	public override string ToString()
	{
		return GetValue();
	}
}
