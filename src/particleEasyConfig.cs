/*
 * Pushes each entry's gradient and one shared simulation speed onto the listed particle systems,
 * in the editor and in play mode. applyChanges is a one-shot trigger cleared after a single pass,
 * while Keep_applyChanges reapplies every frame for as long as it is set.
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
public class particleEasyConfig : MonoBehaviour
{
	
	[Serializable]
	public class colorChange {
		public String Name;
		public ParticleSystem[] colored_ParticleSystem;
		public Gradient Gradient_custom;
	}

	public colorChange[] colorChangeList;
    public Boolean applyChanges = false;
	public Boolean Keep_applyChanges = false;
	/// <summary>
	/// Simulation speed multiplier given to every listed system; 1 is normal speed.
	/// </summary>
	public Single Speed_custom = 1;

	void Start () {
	}
	
	void Update () {
		if (applyChanges || Keep_applyChanges) {
			// Color Change
			for (Int32 i = 0; i < colorChangeList.Length; i++)
			{	
				for (Int32 a = 0; a < colorChangeList[i].colored_ParticleSystem.Length; a++) {
					ParticleSystem.ColorOverLifetimeModule colorChange = colorChangeList[i].colored_ParticleSystem[a].colorOverLifetime;
					colorChange.color = colorChangeList[i].Gradient_custom;

					ParticleSystem.MainModule mainScript = colorChangeList[i].colored_ParticleSystem[a].main;
					mainScript.simulationSpeed = Speed_custom;
		
				}
			}
			// Clearing only this flag makes it one-shot; Keep_applyChanges is left as set.
			applyChanges = false;
		}
		
	}
}
