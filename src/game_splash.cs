using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using UnityEngine.SceneManagement;

/// <summary>
/// Waits a quarter second before loading the main scene.
/// </summary>
public class game_splash : MonoBehaviour
{

    // Start is called before the first frame update
    IEnumerator Start()
    {
        yield return new WaitForSeconds(0.25f);
        SceneManager.LoadScene("scene_app");
    }

}
