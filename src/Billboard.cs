/*
 * Each frame, turns this object to face the same way as the main camera; when FixedScale is set,
 * it also rescales by the camera's current field of view.
 */
using UnityEngine;

public class Billboard : MonoBehaviour {
	
	private Camera m_Camera;
	
	private float scale = 1;
	
	public bool FixedScale = false;
	
	private float fov = 60;
	// Use this for initialization
	void Start () {
		m_Camera = Camera.main;	
		scale = transform.localScale.x;
		fov = m_Camera.fieldOfView;
	}
	
	// Update is called once per frame
	void Update () {

		transform.LookAt(transform.position + m_Camera.transform.rotation * Vector3.forward,
			m_Camera.transform.rotation * Vector3.up);
		
		if (FixedScale)
		{
			// The scale follows the ratio of the current field of view to the one read at Start.
			// For example, a starting x scale of 2 at 60 degrees becomes 1 at 30 degrees.
			transform.localScale = Vector3.one*scale*(m_Camera.fieldOfView/fov) ;
		}
	}
}
