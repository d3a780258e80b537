/*
 * Plays a trailer by showing several video clips one after another through a RawImage, after
 * posing two actors with fixed props. The coroutine prepares every player, waits frame by frame
 * until all report prepared, then for each entry waits its delay, points the image at that
 * player's texture, seeks to start and plays until duration seconds of video time have passed.
 */
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;
using Stopwatch = System.Diagnostics.Stopwatch;

using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using String = System.String;

public class trailer_video : MonoBehaviour
{
	/// <summary>
	/// delay is seconds waited before the clip; start and duration are in video time seconds.
	/// </summary>
	[Serializable]
	public class trailer_video_source
	{
		public VideoPlayer player;
		public Single delay;
		public Single start;
		public Single duration;
	}


	public RawImage image;
	public trailer_video_source[] videos;

    public game_entity actor1;
    public game_entity actor2;

    void Start ()
	{
		// Kept hidden until the first clip supplies a texture.
		image.enabled = false;

        actor1.SetProps("HeadScout_brown_BodyGunner_brown_Flammer_Flamethrower");
        actor1.action_pose();

        actor2.SetProps("HeadBeret_blue_BodyMedic_blue_none_AssaultRifle1");
        actor2.action_pose();

        StartCoroutine(PlayVideo());
	}


    IEnumerator PlayVideo()
    {
	    Debug.Log("Prepare");
	    foreach (var video in videos)
	    {
	        video.player.Prepare();
	    }
	
	    while (true)
	    {
	        Int32 prepared = 0;

	        foreach (var video in videos)
	        {
	            if (video.player.isPrepared)
	            {
	                prepared++;
	            }
	        }
	
	        // prepared is recounted each frame, so the loop ends only when one check finds every
	        // player ready.
	        if (prepared >= videos.Length)
	        {
	            break;
	        }

	        yield return 0;
	    }
	
	    Debug.Log("Ready");
	
	    foreach (var video in videos)
	    {
	        yield return new WaitForSeconds(video.delay);

	        image.texture = video.player.texture;
	        image.enabled = true;
	
	        video.player.time = video.start;
	        video.player.Play();
	
	        // Uses the player's own clock, e.g. start 5 and duration 3 stops once time reaches 8.
	        while (video.player.time < video.start + video.duration)
	        {
	            yield return 0;
	        }
	
	        video.player.Stop();
	    }
    }
}
