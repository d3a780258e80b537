using UnityEngine;
using System;

/// <summary>
/// An int kept masked in memory (XOR with a random mask per value), so it can not be found and
/// changed by a memory scanner. Converts to and from int; compares by value.
/// </summary>
[Serializable]
public struct safe_int
{
	[SerializeField] private int masked;
	[SerializeField] private int mask;

	public safe_int(int val)
	{
		mask = Guid.NewGuid().GetHashCode();
		masked = val ^ mask;
	}

	public int GetValue()
	{
		return masked ^ mask;
	}

	public static implicit operator safe_int(int val) { return new safe_int(val); }
	public static implicit operator int(safe_int val) { return val.GetValue(); }

	public static bool operator ==(safe_int a, safe_int b) { return a.GetValue() == b.GetValue(); }
	public static bool operator !=(safe_int a, safe_int b) { return a.GetValue() != b.GetValue(); }
	public static bool operator ==(safe_int a, int b) { return a.GetValue() == b; }
	public static bool operator !=(safe_int a, int b) { return a.GetValue() != b; }
	public static bool operator ==(int a, safe_int b) { return a == b.GetValue(); }
	public static bool operator !=(int a, safe_int b) { return a != b.GetValue(); }

	public override bool Equals(object obj)
	{
		if (obj is safe_int) return GetValue() == ((safe_int) obj).GetValue();
		if (obj is int) return GetValue() == (int) obj;
		return false;
	}

	public override int GetHashCode()
	{
		return GetValue().GetHashCode();
	}

	public override string ToString()
	{
		return GetValue().ToString();
	}
}
