/*
 * Lets a user cycle through a set of configured game entities, trigger their actions from the
 * keyboard, switch between two cameras and save a rendered picture as a PNG. Start applies each
 * actor's props and pose and shows only the actor at idx. Update polls key releases each frame and
 * acts on entity, which always tracks the currently shown actor. The screenshot path renders
 * PictureCamera into an offscreen texture, reads it back and writes it to disk.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Stopwatch = System.Diagnostics.Stopwatch;

using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using String = System.String;

public class green_room : MonoBehaviour
{
    /// <summary>
    /// Inspector pairing of an entity with the props string passed to its SetProps in Start.
    /// </summary>
    [Serializable]
    public class green_room_actor
    {
        public game_entity entity;
        public String props;
    }

    /// <summary>
    /// Cached actors[idx].entity, kept in step with idx by Start and the right-arrow branch.
    /// </summary>
    private game_entity entity;

    public Camera PictureCamera;
    public Camera VideoCamera;

    /// <summary>
    /// When true, VideoCamera is active and PictureCamera is not; C toggles it.
    /// </summary>
    private Boolean video = false;
    private int idx = 0;

    public green_room_actor[] actors;

    private void Start()
    {
        // Every actor gets its props and pose, but only the one at idx (0 at start) stays active.
        for (var a = 0; a < actors.Length; a++)
        {
            actors[a].entity.SetProps(actors[a].props);
            actors[a].entity.action_pose();
            actors[a].entity.gameObject.SetActive(a == idx);
        }

        entity = actors[idx].entity;
    }

    private void Update()
    {
        if (Input.GetKeyUp(KeyCode.C))
        {
            video = !video;
            PictureCamera.gameObject.SetActive(!video);
            VideoCamera.gameObject.SetActive(video);
        }

        // Hides the current actor and advances with wrap-around, e.g. with 3 actors idx 2 becomes
        // 0, then shows and re-poses the new one.
        if (Input.GetKeyUp(KeyCode.RightArrow))
        {
            entity.gameObject.SetActive(false);
            idx++;

            if (idx >= actors.Length)
            {
                idx = 0;
            }

            entity = actors[idx].entity;
            entity.gameObject.SetActive(true);
            entity.action_pose();
        }

        if (Input.GetKeyUp(KeyCode.Alpha1))
        {
            entity.action_pose();
        }

        if (Input.GetKeyUp(KeyCode.Alpha2))
        {
            entity.action_weapon(Vector3.zero);
        }

        if (Input.GetKeyUp(KeyCode.Alpha3))
        {
            entity.action_heal();
        }

        if (Input.GetKeyUp(KeyCode.Alpha4))
        {
            entity.action_hit();
        }

        if (Input.GetKeyUp(KeyCode.Alpha5))
        {
            entity.action_kill();
        }

        if (Input.GetKeyUp(KeyCode.Space))
        {
            TakeScreenshoot();
        }
    }

    private void TakeScreenshoot()
    {
        // Output is a fixed 2048x1536 whatever the screen size.
        Int32 width = 1024*2;
        Int32 height = 768*2;

        var rt = new RenderTexture(width, height, 32);
        PictureCamera.targetTexture = rt;
        // ReadPixels copies from RenderTexture.active, so rt must be active before the render and
        // read.
        RenderTexture.active = rt;

        PictureCamera.Render();

        var tex = new Texture2D(width, height, TextureFormat.ARGB32, false);
        tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        tex.Apply();

        TextureScale.Bilinear(tex, width, height);

        // Detaching before DestroyImmediate returns the camera to on-screen rendering.
        PictureCamera.targetTexture = null;
        RenderTexture.active = null;

        DestroyImmediate(rt);

        // Random.Range with ints excludes the upper bound, so the suffix is 1000 to 9998.
        var path = @"C:\Users\user\Downloads\ScreenShot_" + Random.Range(1000, 9999) + ".png";
        var bytes = tex.EncodeToPNG();
        Destroy(tex);

        System.IO.File.WriteAllBytes(path, bytes);
    }
}
