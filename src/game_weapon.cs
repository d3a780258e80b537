using UnityEngine;

/// <summary>
/// A unit's weapon. Fire plays its effect and sound toward the target; duration is how long the
/// unit takes for one use (the editor prints it against the measured time).
/// </summary>
public class game_weapon : MonoBehaviour
{
	public string title = "";
	public float duration = 1f;
	public GameObject effect; // copied at the weapon, turned to the target
	public AudioClip sound;

	public float get_duration()
	{
		return duration;
	}

	public void Fire(Vector3 target)
	{
		if (effect)
		{
			Vector3 dir = target - transform.position;
			Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : transform.rotation;
			GameObject fx = Instantiate(effect, transform.position, rot);
			fx.SetActive(true);
			Destroy(fx, duration + 5f);
		}

		AudioSource aud = GetComponentInParent<AudioSource>();
		if (aud && sound) aud.PlayOneShot(sound);
	}
}
