/*
 * Polls a fixed log URL once per second from a coroutine and logs each status and body. After a
 * 200 response it stores the Last-Modified header and sends it back as If-Modified-Since, so
 * unchanged content can return 304 without a body. Any network or HTTP error logs once and ends
 * the loop for good.
 */
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Stopwatch = System.Diagnostics.Stopwatch;

using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using String = System.String;

public class testwww : MonoBehaviour
{
	void Start()
    {
        Debug.Log("start");
        StartCoroutine(get_log());
    }

    IEnumerator get_log()
    {
        // Counts requests and is used only in the log lines.
        Int32 calls = 0;

        String LastModified = null;

        while (true)
        {
            String url = "https://games.example/sons-of-warfare/service/battle/000.log";

            calls++;
            // using var disposes the request at the end of each loop pass.
            using var www = UnityWebRequest.Get(url);

            if (!String.IsNullOrEmpty(LastModified))
            {
                www.SetRequestHeader("If-Modified-Since", LastModified);
            }

            yield return www.SendWebRequest();

            if (www.isNetworkError || www.isHttpError)
            {
                Debug.Log("ERROR!!!!!!!!!");
                yield break;
            }

            if (www.responseCode == 304)
            {
                Debug.Log(calls + " / " + www.responseCode + " / LastModified=" + LastModified);
            }

            if (www.responseCode == 200)
            {
                // If the header is absent, the IsNullOrEmpty check leaves the next request
                // unconditional.
                LastModified = www.GetResponseHeader("Last-Modified");

                Debug.Log(calls + " / " + www.responseCode + " / LastModified=" + LastModified);

                if (!String.IsNullOrEmpty(www.downloadHandler.text))
                {
                    Debug.Log("body=" + www.downloadHandler.text);
                }
            }

            yield return new WaitForSeconds(1);
        }
    }
}
