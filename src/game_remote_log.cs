/*
 * Joins name with the data values under "action", "_time" and "_error", when present, into one
 * label with " / " between the parts.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

public class game_remote_log : MonoBehaviour 
{
	public void add(string name, Dictionary<string, string> data)
	{
		// prepare label
		string label			= "";
		label					+= name;

		if (data.ContainsKey ("action"))
		{
			label				+= (" / " + data ["action"]);
		}

		if (data.ContainsKey ("_time"))
		{
			label				+= (" / " + data ["_time"]);
		}

		if (data.ContainsKey ("_error"))
		{
			label				+= (" / " + data ["_error"]);
		}
	}
}
