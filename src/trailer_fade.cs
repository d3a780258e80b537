/*
 * Declares Start, FadeOut, OnDisable and OnEnable with empty bodies, so the component does
 * nothing.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Stopwatch = System.Diagnostics.Stopwatch;

using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using String = System.String;

public class trailer_fade : MonoBehaviour
{
	void Start ()
	{
	}

	void FadeOut()
	{
	}

	void OnDisable()
	{
	}

	void OnEnable()
	{
	}
}
