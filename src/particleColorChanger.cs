/*
 * Runs in edit mode as well as play mode. Every frame it copies each entry's gradient into the
 * color-over-lifetime module of every listed particle system, so gradient edits show up at once.
 */
using System;
using System.Diagnostics;

using UnityEngine;

using vec2 = UnityEngine.Vector2;
using vec3 = UnityEngine.Vector3;
using ivec2 = UnityEngine.Vector2Int;
using ivec3 = UnityEngine.Vector3Int;
using quat = UnityEngine.Quaternion;
using rect = UnityEngine.Rect;

using Debug = UnityEngine.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;

[ExecuteInEditMode]
public class particleColorChanger : MonoBehaviour {

	[Serializable]
	public class colorChange {
		public String Name;
		public ParticleSystem[] colored_ParticleSystem;
		public Gradient customer_Gradient;
	}

	public colorChange[] colorChangeList;

	void Update () {

		for (Int32 i = 0; i < colorChangeList.Length; i++)
		{
			for (Int32 a = 0; a < colorChangeList[i].colored_ParticleSystem.Length; a++) {
				// The module is a struct handle; setting color through it writes into the particle
				// system itself.
				ParticleSystem.ColorOverLifetimeModule colorChange = colorChangeList[i].colored_ParticleSystem[a].colorOverLifetime;
				colorChange.color = colorChangeList[i].customer_Gradient;			
			}
		}
	}
}
