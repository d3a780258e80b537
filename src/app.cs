/*
 * Bootstraps the game and acts as the single gateway to its web service. Awake stores itself in a
 * static instance, caches sibling components in statics, and wipes saved prefs when the stored
 * reset number differs; Start picks platform services and runs AppInit either directly, when a
 * push token arrives, or from a ten-second fallback. Every request goes through CallServer, which
 * queues calls in ticket order, packs the post as JSON into one form field and hands the reply to
 * CallServerCallback. CallServerCallback writes the returned fields into vars, may wait for a
 * bundle download, then runs app actions and the caller's callback. The file also loads levels,
 * fills URL placeholders, shows rewarded ads and gathers device info for admin pings.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Advertisements;
using Firebase.Messaging;

using Boomlagoon.JSON;
using DigitalRuby.Threading;


/// <summary>
/// Statics below are filled from components on this same GameObject in Awake, so any static call
/// made before Awake, or after the object is gone, meets null references unless it checks instance
/// first.
/// </summary>
public class app : MonoBehaviour
{
    // public static 
    public static app instance;
    /// <summary>
    /// Stays null until the push token event fires; AppInit adds it to the initUser post only when
    /// present.
    /// </summary>
    private string firebase_push;
    /// <summary>
    /// Set by app_blocked when a reply carries blocked true; once set, AppInitCallback stops before
    /// purchasing and scene loading, and nothing here clears it.
    /// </summary>
    private bool blocked;
    // public static game classes
    public static game_bundle bundle;
    public static game_ui ui;
    public static game_iap iap;
    public static game_hero hero;
    public static game_facebook facebook;
    public static game_remote_log remote_log;
    public static game_cache cache;
    /// <summary>
    /// Each inspector reference is copied into its static twin in Awake, so the statics stay null
    /// if the inspector slot is empty.
    /// </summary>
    public game_audio_manager audioRef; public static game_audio_manager audioManager;
    public game_screenshoot screenshootRef; public static game_screenshoot screenshot;


    // public variables
    public Texture2D CursorNormal;

    // level
    public GameObject prefab_level;
    /// <summary>
    /// Holds the level built by the last load; LoadLevelAsync unloads it before building the next
    /// one.
    /// </summary>
    public game_level current_level;
    public game_camera GameCamera;

    // server settings
    public static int tcp_port = 50001;
    /// <summary>
    /// Static defaults only: CallServerCallback writes server-sent hosts, ports and wait times into
    /// vars, not into these fields.
    /// </summary>
    public static string tcp_host = "game.example";
    public static string baseurl = "https://game.example/sons-of-warfare/service/";
    public static string UnityAdsAppleAppStore = "YOUR_UNITY_ADS_APPLE_GAME_ID";
    public static string UnityAdsGooglePlayStore = "YOUR_UNITY_ADS_GOOGLE_GAME_ID";
    public static int match_join_wait_random = 60;
    public static int match_join_wait_private = 300;
    public static int match_join_wait_private_other = 60;
    public static int match_join_wait_private_another = 270;
    public static bool admin = false;
    public static bool testing = false;
    public static bool started = false;
    /// <summary>
    /// Replaced as a whole whenever a reply carries a permissions array, so a grant missing from a
    /// later reply is dropped.
    /// </summary>
    public static List<string> permissions = new List<string>();
    public static bool ads = false;
    public static bool payments = false;
    /// <summary>
    /// server_call_next hands each CallServer a ticket, and server_call_order is the ticket allowed
    /// to send next; CallServerResponse advances it once per finished request.
    /// </summary>
    int server_call_next = 0;
    int server_call_order = 0;
    // auto ping health
    private static float next_auto_ping = -1;
    /// <summary>
    /// Given in seconds: Awake schedules the first ping one interval after startup, and each
    /// successful reply pushes it one interval ahead again.
    /// </summary>
    private static float interval_auto_ping = 3600; //ping server every x seconds

    // ad callbacks
    private static System.Action<bool, string> ads_callback = null;

    // admin log table
    public Text AdminLogText;
    public GameObject AdminLogObject;

    // double click
    private static float last_click = 0;
    /// <summary>
    /// Debounce window in seconds for click(): a second click within 0.1 s of the last accepted
    /// one, or of a frame spent over UI, is refused.
    /// </summary>
    private static float click_time = 0.1f;

    // app init
    private static bool _AppInit = false;

    //amplify occlusion
    public AmplifyOcclusionEffect Occlusion;
    /// <summary>
    /// Runs before Start, so the static references, PlayerPrefs reset and PlayerPrefsSecure.Init
    /// are ready by the time Start and AppInit use them.
    /// </summary>
    void Awake()
    {

        // singleton
        instance = this;

        // All of these except screenshot and audioManager must be components on this GameObject;
        // GetComponent returns null for any that are absent.
        cache = GetComponent<game_cache>();
        ui = GetComponent<game_ui>();
        iap = GetComponent<game_iap>();
        bundle = GetComponent<game_bundle>();
        hero = GetComponent<game_hero>();
        facebook = GetComponent<game_facebook>();
        remote_log = GetComponent<game_remote_log>();
        screenshot = screenshootRef;
        audioManager = audioRef;

        // preserve game object
        DontDestroyOnLoad(transform.gameObject);

        // mute audio listener
        AudioListener.volume = 0;

        // unity config
        Application.targetFrameRate = -1;
        // Keeps the device screen awake for the whole session; the frame rate is left to the
        // platform default.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Resources.UnloadUnusedAssets();
        Time.timeScale = 1;

        // auto ping
        next_auto_ping = Time.realtimeSinceStartup + interval_auto_ping;

        // clear data if major version changed
        int needResetVersion = 218;
        // GetInt returns 0 for a missing key, so a fresh install also takes this branch. The cache
        // is cleared first, then every PlayerPrefs key, then the reset number is written back and
        // saved so the wipe runs once per value.
        if (PlayerPrefs.GetInt("resetNo") != needResetVersion)
        {
            cache.clear();
            PlayerPrefs.DeleteAll();
            PlayerPrefs.SetInt("resetNo", needResetVersion);
            PlayerPrefs.Save();
        }

        // player prefs
        PlayerPrefsSecure.Init();
    }

    /// <summary>
    /// The admin log is closed first so the panel starts hidden. The lobby UI, game camera and
    /// loader are then shown before any server work starts.
    /// </summary>
    void Start()
    {

        // Clears and hides the admin log panel; this needs AdminLogText and AdminLogObject
        // assigned in the inspector.
        AdminLogClose();

        // show game ui
        ui.GameCanvas.SetActive(true);

        ui.LobbyContainer.SetActive(true);

        // show game camera
        GameCamera.CameraPlayer.gameObject.SetActive(true);

        // hide screenshot camera
        screenshot.gameObject.SetActive(false);

        // show ui loader
        ui.loader.Show();
        ui.loader.trace("Start");


        // background sounds
        audioManager.StartApp();

        // adjust setting
        AdjustQuality();

        // init specific platform
        switch (AppPlatform())
        {
            // On the mobile branches AppInit is not called here: it runs from OnTokenReceived when
            // Firebase delivers a token, or from AppInitFallback after ten seconds.
            case "ios":

                // Subscribing before init lets the token handler trigger the first AppInit so the
                // push token is part of initUser.
                FirebaseMessaging.TokenReceived += OnTokenReceived;
                FirebaseMessaging.MessageReceived += OnMessageReceived;

                ads = true;
                Advertisement.Initialize(UnityAdsAppleAppStore);

                payments = true;

                facebook.support_login = true;
                facebook.AwakeFacebook();
                break;
            case "android":



                FirebaseMessaging.TokenReceived += OnTokenReceived;
                FirebaseMessaging.MessageReceived += OnMessageReceived;

                ads = true;
                Advertisement.Initialize(UnityAdsGooglePlayStore);

                payments = true;

                facebook.support_login = true;
                facebook.AwakeFacebook();
                break;
            default:
                // With no push service, the first server call goes out at once.
                AppInit();
                break;
        }

        // fallback
        StartCoroutine(AppInitFallback());


    }

    /// <summary>
    /// Three jobs run each frame: holding the click debounce while the pointer is over UI, the
    /// hourly health ping, and the admin UI toggle.
    /// </summary>
    void Update()
    {
        // Marking the time while over UI makes click() refuse input for 0.1 s after the pointer
        // leaves the UI.
        if (IsPointerOverUIObject())
        {
            last_click = Time.realtimeSinceStartup;
        }

        // app health auto ping
        if (Time.realtimeSinceStartup > next_auto_ping && next_auto_ping > 0)
        {
            // The next_auto_ping > 0 guard keeps the -1 start value from firing a ping before
            // Awake has scheduled one.
            next_auto_ping = Time.realtimeSinceStartup + interval_auto_ping;
            vars.ping();
        }

        // 'u' admin panel
        if (admin && Input.GetKeyUp(KeyCode.U))
        {
            ui.ui_toggle();
        }
    }

    /// <summary>
    /// Reports whether the pointer is over something the event system can hit. It needs an active
    /// EventSystem, since EventSystem.current is used without a null check.
    /// </summary>
    private static bool IsPointerOverUIObject() {
        // UI

        if (EventSystem.current.IsPointerOverGameObject())
        {
            return true;
        }
        // Second check: a raycast at the mouse position through every raycaster the event system
        // has registered, and any hit at all counts.
        PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
        eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);

        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventDataCurrentPosition, results);

        return results.Count > 0;
    }

    /// <summary>
    /// Returns true at most once per 0.1 s and never while over UI, recording each accepted click;
    /// for example, an accepted click at 5.00 s makes a call at 5.05 s return false and one at 5.11
    /// s return true.
    /// </summary>
    public static bool click()
    {
        if(Time.realtimeSinceStartup < last_click + click_time)
        {
            return false;
        }
        if (IsPointerOverUIObject())
        {
            return false;
        }
        last_click = Time.realtimeSinceStartup;
        return true;
    }

    /// <summary>
    /// Turns off the ambient occlusion effect on devices without GPU instancing or with under 512
    /// MB of graphics memory; either condition alone is enough.
    /// </summary>
    private void AdjustQuality()
    {
        if (!SystemInfo.supportsInstancing)
        {
            Occlusion.enabled = false;
        }
        if (SystemInfo.graphicsMemorySize < 512)
        {
            Occlusion.enabled = false;
        }
    }

    // app version
    private int _version = 215;

    /// <summary>
    /// Reads the private _version of the singleton, so it fails before Awake has set instance.
    /// </summary>
    public static string AppVersion()
    {
        return instance._version.ToString();
    }

    /// <summary>
    /// Returns the fixed value "android"; Start's switch, the initUser post and the --platform--
    /// placeholder all use this value.
    /// </summary>
    public static string AppPlatform()
    {
        return "android";
    }

    private string AppDeviceId()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }

    /// <summary>
    /// Callback for the initUser request. CallServerCallback has already applied the reply's fields
    /// before calling this, so a blocked flag from the same reply is already set.
    /// </summary>
    void AppInitCallback(string str, Hashtable extra)
    {
        // loader
        ui.loader.trace("AppInitCallback");
        // When blocked, initialisation stops here and the loader shown in Start is not hidden.
        if (blocked)
        {
            return;
        }

        if(payments)
        {
            iap.InitializePurchasing();
        }

        // lobby
        ui.update_all();

        // ready
        ui.ready();
        ui.loader.trace("ready");

        // load first scene
        SceneManager.LoadScene("scene_main");
        ui.loader.trace("scene_main");
    }

    /// <summary>
    /// Started from Start on every platform. If no push token has triggered AppInit within ten
    /// seconds, the app initialises without one.
    /// </summary>
    IEnumerator AppInitFallback()
    {
        yield return new WaitForSeconds(10);
        if (_AppInit)
        {
            yield break; // if already inited then do nothing
        }
        // fallback
        AppInit();

    }

    /// <summary>
    /// Sends the initUser request and guards against running twice; app_reload_coroutine clears the
    /// guard so this can run again.
    /// </summary>
    public static void AppInit()
    {

        // if already inited
        if (_AppInit)
        {
            return;
        }
        // The flag is set before the instance check, so a call made with no instance disables
        // later calls as well until something resets it.
        _AppInit = true;

        // This method is static and can be reached from the Firebase event, so it checks instance
        // before touching scene objects.
        if (!instance)
        {
            return;
        }

        ui.loader.trace("AppInit");

        // clear vars if there is no apptoken
        if (string.IsNullOrEmpty(vars.apptoken()))
        {
            vars.clear();
        }

        // clear message
        ui.message.SetMessage(false);

        // build post
        Dictionary<string, string> post = new Dictionary<string, string>();
        post.Add("action", "initUser");
        post.Add("version", AppVersion());
        post.Add("platform", AppPlatform());

        // get model info
        if (string.IsNullOrEmpty(vars.basemodel()) || string.IsNullOrEmpty(vars.apptoken()))
        {
            // The base model is sent only when vars lacks a stored model or an app token.
            post.Add("basemodel", instance.GetComponent<game_hero>().GetBaseModel());
        }

        // On the fallback path no token has arrived yet. A token that arrives afterwards is only
        // sent on the next AppInit, such as after an app_reload.
        if (instance.firebase_push != null)
        {
            post.Add("firebase_push", instance.firebase_push);
        }

        // call server
        app.call(post, instance.AppInitCallback);
    }

    /// <summary>
    /// Fire-and-forget request; with no instance the call is dropped without notice. All three
    /// overloads start the same coroutine on the singleton.
    /// </summary>
    public static void call(Dictionary<string, string> post)
    {
        if (!instance)
        {
            return;
        }
        instance.StartCoroutine(instance.CallServer(post, null, null,null));
    }
    /// <summary>
    /// The callback receives the reply text, or an error JSON, together with the extra table, which
    /// carries the caller's own context plus CallServerAction and CallServerStart.
    /// </summary>
    public static void call(Dictionary<string, string> post, System.Action<string, Hashtable> callback, Hashtable extra=null)
    {
        if (!instance)
        {
            return;
        }
        instance.StartCoroutine(instance.CallServer(post, callback, null, extra));
    }

    /// <summary>
    /// Variant for callers that need extra form fields, such as uploads; CallServer adds the packed
    /// data field to the given form.
    /// </summary>
    public static void call(Dictionary<string, string> post, System.Action<string, Hashtable> callback, WWWForm form, Hashtable extra=null)
    {
        if (!instance)
        {
            return;
        }
        instance.StartCoroutine(instance.CallServer(post, callback, form, extra));
    }

    private object CallServerThread()
    {
        Hashtable data = new Hashtable() {
            {"post",CallServerThreadData["post"] },
            {"callback",CallServerThreadData["callback"] },
            {"form",CallServerThreadData["form"] },
            {"extra",CallServerThreadData["extra"] },
            {"www",CallServerThreadData["www"] },
        };
        CallServerThreadData = null;
        UnityWebRequest www = (UnityWebRequest)data["www"];
        www.SendWebRequest();
        data["www"] = www;
        return data;
    }
    private void CallServerThreadComplete(object result)
    {
        Hashtable table = (Hashtable)result;
        CallServerResponse(
            (Dictionary<string, string>)table["post"],
            (System.Action<string, Hashtable>)table["callback"],
            (WWWForm)table["form"],
            (Hashtable)table["extra"],
            (UnityWebRequest)table["www"],
            (string)table["queue"]
            );
    }
    Hashtable CallServerThreadData;
    /// <summary>
    /// Each request waits for its ticket, adds session fields and any queued offline commands,
    /// packs everything into one "data" form field, and posts to vars.baseurl().
    /// </summary>
    IEnumerator CallServer(Dictionary<string, string> post, System.Action<string, Hashtable> callback=null, WWWForm form=null, Hashtable extra=null)
    {
        // sequense order
        int order = server_call_next;
        // Tickets are taken in the order the coroutines start, so requests go out in call order,
        // e.g. tickets 0, 1, 2 are sent one after another as each earlier response is handled.
        server_call_next += 1;
        float start = Time.realtimeSinceStartup;
        // Holding the ticket back until server_call_order reaches it keeps a later request from
        // reaching the server before an earlier one has been answered.
        while (order > server_call_order)
        {
            // After every ten seconds of waiting the ticket drops by one, so a response that never
            // arrives cannot hold the queue forever; ticket 3 behind a stuck ticket 2 is sent
            // after about ten seconds.
            if(Time.realtimeSinceStartup-start > 10)
            {
                start = Time.realtimeSinceStartup;
                order -= 1;
            }
            // A ticket that has dropped below zero stops waiting at once.
            if(order < 0)
            {
                break;
            }
            yield return 0;
        }

        // attach apptoken for security
        post.Add("apptoken", vars.apptoken());
        // These Add calls, like the apptoken one before them, throw ArgumentException if the
        // dictionary already has the key, so callers must leave apptoken, bundle, device_id and
        // queue out and must not reuse a post dictionary for a second call.
        post.Add("bundle", vars.bundleversion());
        post.Add("device_id", instance.AppDeviceId());

        // offline command queue
        string queue = vars.queue_pull();
        // The pulled queue is kept in the local queue variable, so a failed or unreadable reply
        // can hand it back to vars.queue_restore and it is sent again later.
        if (!string.IsNullOrEmpty(queue))
        {
            post.Add("queue", queue);
        }
        

        // build post json
        JSONObject result = new JSONObject();
        // Values are escaped one by one before they go into the JSON object, and the whole object
        // is then packed by helper.packdata.
        foreach (KeyValuePair<string,string> item in post)
        {
            result.Add(item.Key, helper.json_escape(item.Value));
        }

        // check for sent form
        if (form == null)
        {
            // A caller's form keeps its own fields; the packed JSON is always added as "data".
            form = new WWWForm();
        }

        // send data
        form.AddField("data", helper.packdata(result.ToString()));

        ui.loader.trace("CallServer");

        int background = 0;

        // some information and time tracking
        if (extra == null)
        {
            // The same extra table is passed through to the callback, so any CallServerAction or
            // CallServerStart key a caller put there is overwritten.
            extra = new Hashtable();
        }
        if (post.ContainsKey("action"))
        {
            extra["CallServerAction"] = post["action"];
        }
        else
        {
            extra["CallServerAction"] = "na";
        }
        // Start time in realtimeSinceStartup seconds; CallServerResponse subtracts it to log the
        // round-trip time.
        extra["CallServerStart"] = Time.realtimeSinceStartup;
        remote_log.add("CallServer.Start", post);

        // build request
        if (background == 1)
        {
            CallServerThreadData = new Hashtable();
            CallServerThreadData["post"] = post;
            CallServerThreadData["callback"] = callback;
            CallServerThreadData["form"] = form;
            CallServerThreadData["extra"] = extra;
            CallServerThreadData["www"] = UnityWebRequest.Post(vars.baseurl(), form);
            CallServerThreadData["queue"] = queue;
            EZThread.ExecuteInBackground(CallServerThread, CallServerThreadComplete);
        }
        else
        {
            using UnityWebRequest www = UnityWebRequest.Post(vars.baseurl(), form);
            // The request is polled once per frame instead of awaited, so the coroutine resumes on
            // the main thread for all later Unity calls.
            www.SendWebRequest();
            while (!www.isDone)
            {
                yield return null;
            }
            // The using declaration disposes the request when this coroutine ends, which comes
            // after CallServerResponse has read the error or the response text.
            CallServerResponse(post, callback, form, extra, www, queue);
        }
    }
    /// <summary>
    /// Turns a finished request into either an error callback or the CallServerCallback coroutine,
    /// then advances server_call_order so the next ticket may send. That step runs as soon as the
    /// response is handled, before any bundle download in CallServerCallback finishes.
    /// </summary>
    void CallServerResponse(Dictionary<string, string> post, System.Action<string, Hashtable> callback, WWWForm form, Hashtable extra, UnityWebRequest www, string queue)
    {
        // found error
        if (www.isNetworkError || www.isHttpError)
        {
            // The elapsed time is written with two decimals, e.g. a request started at 12.0 s and
            // ending at 13.234 s logs "1.23".
            remote_log.add("CallServer.End", new Dictionary<string, string>
          {
               {"action",(string)extra["CallServerAction"] },
               {"_time",(Time.realtimeSinceStartup - (float)extra["CallServerStart"]).ToString("0.00") },
               {"_error",www.error  }
          });

            Debug.Log(www.error);

            // sync queue on error
            if (!string.IsNullOrEmpty(queue))
            {
                // Offline commands that were sent with a failed request go back into the queue.
                vars.queue_restore(queue);
            }


            ui.loader.trace("CallServer Error");

            // show error
            if (callback != null)
            {
                // Callers tell this case apart by the ConnectionError key; the same shape is built
                // when a reply is not JSON, and LoadLevelByDataAsync checks it first.
                JSONObject json = new JSONObject();
                json.Add("error", true);
                json.Add("ConnectionError", true);
                json.Add("message", www.error);
                callback(json.ToString(), extra);
            }
        }
        else
        {
            // success
            remote_log.add("CallServer.End", new Dictionary<string, string>
        {
             {"action",(string)extra["CallServerAction"] },
             {"_time",(Time.realtimeSinceStartup - (float)extra["CallServerStart"]).ToString("0.00") },
             {"_text",www.downloadHandler.text  }
        });

            // auto ping interval reset
            next_auto_ping = Time.realtimeSinceStartup + interval_auto_ping;


            // The body is unpacked with helper.unpackdata before parsing, matching the packdata
            // used on the request.
            ui.loader.trace("CallServer Sucsess");


            // update vars
            StartCoroutine(CallServerCallback(helper.unpackdata(www.downloadHandler.text), queue, callback, extra));
        }

        // next call in order
        server_call_order += 1;


    }
    /// <summary>
    /// Server fields are written into vars in a fixed order: session and profile values first, then
    /// counters, boosters, hero and message, then any bundle update, and last the app actions.
    /// </summary>
    IEnumerator CallServerCallback(string str, string queue, System.Action<string, Hashtable> callback, Hashtable extra)
    {
        // Applies the server fields present in the response. Absent keys leave the stored values
        // unchanged. The callback receives the raw text (or the connection error below) only after
        // everything is applied, including any bundle download.
        JSONObject json = JSONObject.Parse(str);
        // A reply that is not JSON (such as an empty or cut-off body) is taken as a connection error.
        if (json == null)
        {
            // The queue is restored here as well, since a reply that cannot be parsed counts the
            // same as a network failure.
            if (!string.IsNullOrEmpty(queue)) vars.queue_restore(queue);
            json = new JSONObject();
            json.Add("error", true);
            json.Add("ConnectionError", true);
            str = json.ToString();
        }

        // check for apptoken change
        bool apptoken_changed = false;
        if (json.ContainsKey("apptoken"))
        {
            // Only a value that differs from the stored token counts as a change; app_reload then
            // clears vars when this reply also carries app_reload.
            if (json.GetString("apptoken").ToString() != vars.apptoken())
            {
                apptoken_changed = true;
                vars.apptoken(json.GetString("apptoken").ToString());
            }
        }

        // update user info
        if (json.ContainsKey("username"))
        {
            vars.username(json.GetString("username").ToString());
        }
        if (json.ContainsKey("userimage"))
        {
            vars.userimage(json.GetString("userimage").ToString());
        }
        if (json.ContainsKey("admin"))
        {
            // Only the number 1 grants admin; any other number, including 0 or 2, turns it off.
            admin = ((int)json.GetNumber("admin") == 1 ? true : false);
        }

        // update user permissions
        if (json.ContainsKey("permissions"))
        {
            permissions = new List<string>();
            JSONArray permsArray = json.GetArray("permissions");
            for (int i = 0; i < permsArray.Length; i++)
            {
                // Blank entries are skipped, so an array with empty entries gives a shorter list.
                string prem = permsArray[i].Str;
                if (string.IsNullOrEmpty(prem))
                {
                    continue;
                }
                permissions.Add(prem);
            }
        }

        // update user data
        if (json.ContainsKey("servertime"))
        {
            // Numeric fields are cast to int, which drops any fraction, e.g. 12.9 becomes 12.
            vars.servertime((int)json.GetNumber("servertime"));
        }
        if (json.ContainsKey("baseurl"))
        {
            // New endpoints go into vars, so the next CallServer posts to the address the server
            // sent.
            vars.baseurl(json.GetString("baseurl"));
        }
        if (json.ContainsKey("tcp_host"))
        {
            vars.tcp_host(json.GetString("tcp_host"));
        }
        if (json.ContainsKey("tcp_port"))
        {
            vars.tcp_port((int)json.GetNumber("tcp_port"));
        }
        if (json.ContainsKey("match_join_wait_random"))
        {
            vars.match_join_wait_random((int)json.GetNumber("match_join_wait_random"));
        }
        if (json.ContainsKey("match_join_wait_private"))
        {
            vars.match_join_wait_private((int)json.GetNumber("match_join_wait_private"));
        }
        if (json.ContainsKey("match_join_wait_private_other"))
        {
            vars.match_join_wait_private_other((int)json.GetNumber("match_join_wait_private_other"));
        }
        if (json.ContainsKey("match_join_wait_private_another"))
        {
            vars.match_join_wait_private_another((int)json.GetNumber("match_join_wait_private_another"));
        }
        if (json.ContainsKey("userdays"))
        {
            vars.days((int)json.GetNumber("userdays"));
        }
        if (json.ContainsKey("next_daily"))
        {
            vars.next_daily(json.GetString("next_daily"));
        }
        if (json.ContainsKey("userspins"))
        {
            vars.spins((int)json.GetNumber("userspins"));
        }
        if (json.ContainsKey("usercash"))
        {
            vars.cash((int)json.GetNumber("usercash"));
        }
        if (json.ContainsKey("usergold"))
        {
            vars.gold((int)json.GetNumber("usergold"));
        }
        if (json.ContainsKey("userstars"))
        {
            vars.stars((int)json.GetNumber("userstars"));
        }
        if (json.ContainsKey("userbattle_wins"))
        {
            vars.battle_wins((int)json.GetNumber("userbattle_wins"));
        }

        if (json.ContainsKey("userbattle_loses"))
        {
            vars.battle_loses((int)json.GetNumber("userbattle_loses"));
        }

        if (json.ContainsKey("usercampaign_level"))
        {
            vars.campaign_level((int)json.GetNumber("usercampaign_level"));
        }

        // user boosters
        if (json.ContainsKey("userboosters"))
        {
            foreach (KeyValuePair<string, JSONValue> item in json.GetObject("userboosters"))
            {
                // Each booster in the reply is set by key; boosters the reply leaves out keep
                // their stored counts.
                vars.booster(item.Key, (int)item.Value.Number);
            }
        }

        if (json.ContainsKey("userhero"))
        {
            // The hero object is handed to game_hero as it is; its fields are applied there.
            hero.update_client(json.GetObject("userhero"));
        }
        if (json.ContainsKey("usermessage"))
        {
            vars.message(helper.json_string(json, "usermessage"), true);
        }

        // update game bundle
        if (json.ContainsKey("bundle"))
        {
            string newbundle = json.GetString("bundle").ToString();
            // Downloads only when game_bundle reports the version differs, then polls its progress
            // flag every frame, so the caller's callback waits for the new bundle.
            if (bundle.need_update(newbundle))
            {
                bundle.update_url(newbundle);
                while (bundle.progress)
                {
                    yield return 0;
                }
            }
        }

        // post proccess - app actions
        if (json.ContainsKey("app_sync"))
        {
            // The app actions run only after all fields and the bundle are applied, and in this
            // order: sync, reset, reload, blocked check, info request.
            app_sync();
        }
        if (json.ContainsKey("app_reset"))
        {
            // app_reset clears stored data and then starts a reload of its own.
            app_reset();
        }
        if (json.ContainsKey("app_reload"))
        {
            // Passing apptoken_changed lets the reload clear vars when the server issued a new
            // token.
            app_reload(apptoken_changed);
        }
        if (json.ContainsKey("blocked"))
        {
            // The key alone is not enough; blocking happens only when its value is true.
            if (json.GetBoolean("blocked"))
            {
                app_blocked();
            }
        }
        if (json.ContainsKey("request_info"))
        {
            // Sends a device info ping as a separate request, which takes its own ticket behind
            // any calls already queued.
            if (json.GetBoolean("request_info"))
            {
                send_info();
            }
        }

        // callback
        if (callback != null)
        {
            // With a null callback, as in fire-and-forget calls, the reply still updates vars and
            // runs app actions.
            callback(str, extra);
        }


    }




    // Cache
    public static void load(string url, System.Action<game_cache_file> callback)
    {
        // Cache loads are dropped with no callback if the singleton does not exist.
        if (!instance)
        {
            return;
        }
        cache.load(url, callback);
    }


    // app actions
    private void app_sync()
    {
        Debug.Log("app_sync");

        // Pushes the client's hero state back to the server through game_hero.
        hero.update_server();
    }
    private void app_reset()
    {
        // Wipes vars, the file cache and the stored bundle value, then reloads with the default
        // false flag, so vars are not cleared a second time.
        Debug.Log("app_reset");
        vars.clear();
        cache.clear();
        vars.bundle("");
        app_reload();
    }
    /// <summary>
    /// Public entry for restarting the session; the work is deferred to a coroutine so the loader
    /// can appear first.
    /// </summary>
    public void app_reload(bool apptoken_changed = false)
    {
        Debug.Log("app_reload");
        StartCoroutine(app_reload_coroutine(apptoken_changed));
    }

    /// <summary>
    /// Reinitialises the session: it shows the loader, waits one frame, optionally clears vars,
    /// then sends initUser again, whose callback reloads scene_main.
    /// </summary>
    IEnumerator app_reload_coroutine(bool apptoken_changed = false)
    {

        ui.loader.Show();

        yield return 0;

        // With a new token from the server, the old stored profile values are dropped before
        // initUser is sent.
        if (apptoken_changed)
        {
            vars.clear();
        }

        // The guard must be cleared, or AppInit returns at once.
        _AppInit = false;
        AppInit();
    }


    /// <summary>
    /// Sets the flag read by AppInitCallback; this reply's own callback still runs afterwards.
    /// </summary>
    private void app_blocked()
    {
        Debug.Log("app_blocked");
        blocked = true;
    }

    //当Firebase为应用的这个实例生成一次性注册时，便会触发此方法
    public void OnTokenReceived(object sender, TokenReceivedEventArgs token)
    {
        // Kept for the initUser post; AppInit is triggered only if it has not run yet, so later
        // token refreshes are just stored.
        firebase_push = token.Token;
        if (!_AppInit)
        {
            AppInit();
        }
    }

    //收到数据消息时会触发此方法 
    public void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        // update varaibles
        if (started)
        {
            // Pings only once started is true; messages arriving earlier change nothing.
            vars.ping();
        }
        
    }






    // Level
    IEnumerator LoadLevelByDataAsync(string level_json_string, Hashtable extra)
    {
        // ready
        ui.loader.trace("Ready");

        // Its inputs match the server callback shape, so LoadLevelByData can be passed to app.call
        // and receives the error JSON built in CallServerResponse or CallServerCallback.
        JSONObject level_json = JSONObject.Parse(level_json_string);

        // check for errors
        if (level_json.ContainsKey("ConnectionError") && level_json.GetBoolean("ConnectionError"))
        {
            // Connection failures are checked before general errors, so a reply with both flags
            // shows "CONNECTION ERROR".
            ui.loader.trace("Load Level Failed");
            ui.loader.HideFast();
            ui.minierror.Show("CONNECTION ERROR");
            yield break;
        }
        if(level_json.ContainsKey("error") && level_json.GetBoolean("error"))
        {
            ui.loader.trace("Load Level Failed");
            ui.loader.HideFast();
            ui.minierror.Show("Ooops! Something went wrong!");
            yield break;
        }

        // instance
        GameObject level_object = Instantiate(instance.prefab_level, Vector3.zero, Quaternion.identity);
        // Unlike LoadLevelAsync, this path neither unloads current_level nor loads scene_level;
        // the level is built in whatever scene is active.
        ui.loader.trace("Instantiate Level");
        game_level level = level_object.GetComponent<game_level>();
        level.cam = instance.GameCamera;

        // ready
        ui.loader.trace("...");

        // set meta
        string id = helper.json_string(level_json,"id");
        // Levels built from raw data get the fixed type "admin" and number 0, with the level id
        // read from the JSON.
        string type = "admin";
        int number = 0;
        level.set_meta(id, type, number, vars.bundleversion());

        // create level
        yield return StartCoroutine(level.load_level_from_json(level_json));
        ui.loader.trace("Create Level");
        instance.current_level = level;
        ui.loader.trace("Load Level Complete");
        ui.loader.trace("done");

        // level owners
        int owner_side_a = 1;
        // Side owners default to 1 and -1 and can be overridden through extra; those entries must
        // be boxed ints, since the cast fails for any other type.
        int owner_side_b = -1;
        if (extra != null)
        {
            if (extra.ContainsKey("level_owner_side_a"))
            {
                owner_side_a = (int)extra["level_owner_side_a"];
            }
            if (extra.ContainsKey("level_owner_side_b"))
            {
                owner_side_b = (int)extra["level_owner_side_b"];
            }
        }

        // start level
        level.LevelReady(0.5f, owner_side_a, owner_side_b);

        yield break;

    }
    /// <summary>
    /// Silently does nothing without a singleton; otherwise it starts the data-driven level load on
    /// it.
    /// </summary>
    public static void LoadLevelByData(string level_data, Hashtable extra = null)
    {
        if(!instance)
        {
            return;
        }
        instance.StartCoroutine(instance.LoadLevelByDataAsync(level_data, extra));
    }



    /// <summary>
    /// Loads a bundled level: it unloads the current level, switches to scene_level, reads the
    /// level row from the bundle, builds it, and applies the battle settings from extra.
    /// </summary>
    IEnumerator LoadLevelAsync(Hashtable extra)
    {
        // show loader
        ui.loader.Show();
        ui.loader.trace();

        // clear last level
        if(current_level)
        {
            // The old level is unloaded before the scene change so it is not left running
            // alongside the new one.
            current_level.unload_level();
            current_level = null;
        }

        // Loading replaces the active scene, so the level prefab is created only after this
        // finishes.
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync("scene_level");

        while (!asyncLoad.isDone)
        {
            yield return null;
        }


        ui.loader.trace("Loading bundle " + extra["level_id"].ToString());
        // Bundle rows are keyed "level-" plus the id, e.g. level_id "12" reads row "level-12".
        JSONObject level_json = bundle.get_row("level-"+ extra["level_id"].ToString());
        ui.loader.trace("Extract bundle");
        ui.loader.trace("Ready");

        // instance object
        GameObject level_object = Instantiate(instance.prefab_level, Vector3.zero, Quaternion.identity);
        ui.loader.trace("Instantiate Level");
        game_level level = level_object.GetComponent<game_level>();
        level.cam = instance.GameCamera;
        ui.loader.trace("...");


        // set meta
        string id = (string)extra["level_id"];
        string type = (string)extra["level_type"];
        int number = 0;
        // A non-numeric level_number such as "abc" leaves number at 0; "3" gives 3.
        int.TryParse(extra["level_number"].ToString(), out number);
        level.set_meta(id, type, number, vars.bundleversion());


        // create level
        yield return StartCoroutine(level.load_level_from_json(level_json));
        ui.loader.trace("Create Level");
        instance.current_level = level;
        ui.loader.trace("Load Level Complete");
        ui.loader.trace("done");

        // multiplayer settings
        level.SetMultiplayer((string)extra["battle_token"], (string)extra["battle_friend_type"], (string)extra["battle_friend_val"]);
        // Battle fields are cast straight to string; LoadLevel always puts strings there,
        // defaulting to empty strings.
        level.SetBattleAI((string)extra["battle_username"], (string)extra["battle_userimage"]);

        // start level
        level.LevelReady(0.5f, 1, -1);
    }


    /// <summary>
    /// Uses instance and ui without a null check, so it needs the singleton alive. Empty battle
    /// fields are passed through as they are.
    /// </summary>
    public static void LoadLevel(string level_id, string level_type = "story", string level_number = "0", string battle_token = "", string battle_friend_type = "", string battle_friend_val = "",string battle_username="", string battle_userimage="")
    {
        ui.loader.Show();

        // Every entry is a string, matching the string casts and int.TryParse in LoadLevelAsync.
        Hashtable extra = new Hashtable();
        extra["level_id"] = level_id;
        extra["level_type"] = level_type;
        extra["level_number"] = level_number;
        extra["battle_token"] = battle_token;
        extra["battle_friend_type"] = battle_friend_type;
        extra["battle_friend_val"] = battle_friend_val;
        extra["battle_username"] = battle_username;
        extra["battle_userimage"] = battle_userimage;
        instance.StartCoroutine(instance.LoadLevelAsync(extra));
    }






    // functions
    public static void AppOpenURL(string url)
    {
        // Placeholders are URL-encoded here because the result is opened as a URL.
        url = replace_params(url, true);
        Application.OpenURL(url);
    }


    /// <summary>
    /// Replaces each --name-- placeholder everywhere it occurs with the current user or app value,
    /// passing the urlencode flag through helper.urlencode; text without placeholders comes back
    /// unchanged.
    /// </summary>
    public static string replace_params(string str, bool urlencode)
    {
        // Null username and userimage become empty strings before encoding, so those two
        // placeholders are always replaced.
        str = str.Replace("--username--", helper.urlencode((vars.username() ?? "").ToString(), urlencode));
        str = str.Replace("--userimage--", helper.urlencode((vars.userimage() ?? "").ToString(), urlencode));
        // Unlike the two lines above, usertoken has no null guard before ToString.
        str = str.Replace("--usertoken--", helper.urlencode(vars.usertoken().ToString(), urlencode));
        str = str.Replace("--platform--", helper.urlencode(AppPlatform().ToString(), urlencode));
        str = str.Replace("--version--", helper.urlencode(AppVersion().ToString(), urlencode));
        str = str.Replace("--level--", helper.urlencode(vars.campaign_level(-1).ToString(), urlencode));
        str = str.Replace("--wins--", helper.urlencode(vars.battle_wins(-1).ToString(), urlencode));
        str = str.Replace("--loses--", helper.urlencode(vars.battle_loses(-1).ToString(), urlencode));
        str = str.Replace("--days--", helper.urlencode(vars.days(-1).ToString(), urlencode));
        str = str.Replace("--cash--", helper.urlencode(vars.cash(-1).ToString(), urlencode));
        str = str.Replace("--gold--", helper.urlencode(vars.gold(-1).ToString(), urlencode));
        str = str.Replace("--stars--", helper.urlencode(vars.stars(-1).ToString(), urlencode));
        str = str.Replace("--spins--", helper.urlencode(vars.spins(-1).ToString(), urlencode));
        return str;
    }

    /// <summary>
    /// Only one callback slot exists: a second call before the first ad reports replaces the
    /// earlier callback, which then never runs.
    /// </summary>
    public static void ShowRewardedVideo(System.Action<bool, string> callback = null)
    {
        ads_callback = callback;
        ShowOptions options = new ShowOptions
        {
            resultCallback = ShowRewardedVideoCallback
        };

        Advertisement.Show("rewardedVideo", options);
    }
    private static void ShowRewardedVideoCallback(ShowResult result)
    {
        // Success means only a finished view; skipped and failed both report false, and any other
        // result leaves the message empty.
        bool success = (result == ShowResult.Finished ? true : false);
        string message = "";

        if (result == ShowResult.Finished)
        {
            message = "finished";
        }
        if (result == ShowResult.Skipped)
        {
            message = "skipped";
        }
        if (result == ShowResult.Failed)
        {
            message = "failed";
        }

        // The slot is cleared after the call so a later ad result cannot reach this caller again.
        if (ads_callback != null)
        {
            ads_callback(success, message);
        }

        ads_callback = null;
    }

    /// <summary>
    /// Forwards analytics events to the Facebook wrapper only.
    /// </summary>
    public static void LogEvent(string category, string item_name, string item_value, float sum_value)
    {
        //facebook log
        facebook.LogEvent(category, item_name, item_value, sum_value);
    }


    // server call "ping" with device info
    private void send_info()
    {
        // Triggered by request_info in a server reply; sends a ping carrying the full device
        // report without a callback.
        Debug.Log("send_info");
        Dictionary<string, string> post = new Dictionary<string, string>();
        post.Add("action", "ping");
        post.Add("info", AdminAllInfo());
        app.call(post);
    }




    /// <summary>
    /// Collects screen, application and hardware properties as string pairs in a game_data object
    /// and returns them as indented JSON from JsonUtility.
    /// </summary>
    private string AdminAllInfo()
    {
        // Every value is stored as text, so booleans become "True" or "False" and numbers use the
        // device's default formatting.
        game_data dat = new game_data();


        dat.add("Screen/autorotateToLandscapeLeft", Screen.autorotateToLandscapeLeft.ToString());
        dat.add("Screen/autorotateToLandscapeRight", Screen.autorotateToLandscapeRight.ToString());
        dat.add("Screen/autorotateToPortrait", Screen.autorotateToPortrait.ToString());
        dat.add("Screen/autorotateToPortraitUpsideDown", Screen.autorotateToPortraitUpsideDown.ToString());
        dat.add("Screen/currentResolution", Screen.currentResolution.ToString());
        dat.add("Screen/dpi", Screen.dpi.ToString());
        dat.add("Screen/fullScreen", Screen.fullScreen.ToString());
        dat.add("Screen/fullScreenMode", Screen.fullScreenMode.ToString());
        dat.add("Screen/width", Screen.width.ToString());
        dat.add("Screen/height", Screen.height.ToString());
        dat.add("Screen/orientation", Screen.orientation.ToString());
        dat.add("Screen/safeArea", Screen.safeArea.ToString());
        dat.add("Screen/sleepTimeout", Screen.sleepTimeout.ToString());

        dat.add("Application/absoluteURL", Application.absoluteURL.ToString());
        dat.add("Application/backgroundLoadingPriority", Application.backgroundLoadingPriority.ToString());
        dat.add("Application/buildGUID", Application.buildGUID.ToString());
        dat.add("Application/cloudProjectId", Application.cloudProjectId.ToString());
        dat.add("Application/companyName", Application.companyName.ToString());
        dat.add("Application/consoleLogPath", Application.consoleLogPath.ToString());
        dat.add("Application/dataPath", Application.dataPath.ToString());
        dat.add("Application/genuine", Application.genuine.ToString());
        dat.add("Application/genuineCheckAvailable", Application.genuineCheckAvailable.ToString());
        dat.add("Application/identifier", Application.identifier.ToString());
        dat.add("Application/installerName", Application.installerName.ToString());
        dat.add("Application/installMode", Application.installMode.ToString());
        dat.add("Application/internetReachability", Application.internetReachability.ToString());
        dat.add("Application/isBatchMode", Application.isBatchMode.ToString());
        dat.add("Application/isConsolePlatform", Application.isConsolePlatform.ToString());
        dat.add("Application/isEditor", Application.isEditor.ToString());
        dat.add("Application/isFocused", Application.isFocused.ToString());
        dat.add("Application/isMobilePlatform", Application.isMobilePlatform.ToString());
        dat.add("Application/isPlaying", Application.isPlaying.ToString());
        dat.add("Application/persistentDataPath", Application.persistentDataPath.ToString());
        dat.add("Application/platform", Application.platform.ToString());
        dat.add("Application/productName", Application.productName.ToString());
        dat.add("Application/runInBackground", Application.runInBackground.ToString());
        dat.add("Application/sandboxType", Application.sandboxType.ToString());
        dat.add("Application/streamingAssetsPath", Application.streamingAssetsPath.ToString());
        dat.add("Application/systemLanguage", Application.systemLanguage.ToString());
        dat.add("Application/targetFrameRate", Application.targetFrameRate.ToString());
        dat.add("Application/temporaryCachePath", Application.temporaryCachePath.ToString());
        dat.add("Application/unityVersion", Application.unityVersion.ToString());
        dat.add("Application/version", Application.version.ToString());

        dat.add("SystemInfo/batteryLevel", SystemInfo.batteryLevel.ToString());
        dat.add("SystemInfo/batteryStatus", SystemInfo.batteryStatus.ToString());
        dat.add("SystemInfo/copyTextureSupport", SystemInfo.copyTextureSupport.ToString());
        dat.add("SystemInfo/deviceModel", SystemInfo.deviceModel.ToString());
        dat.add("SystemInfo/deviceName", SystemInfo.deviceName.ToString());
        dat.add("SystemInfo/deviceType", SystemInfo.deviceType.ToString());
        dat.add("SystemInfo/deviceUniqueIdentifier", SystemInfo.deviceUniqueIdentifier.ToString());
        dat.add("SystemInfo/graphicsDeviceID", SystemInfo.graphicsDeviceID.ToString());
        dat.add("SystemInfo/graphicsDeviceName", SystemInfo.graphicsDeviceName.ToString());
        dat.add("SystemInfo/graphicsDeviceType", SystemInfo.graphicsDeviceType.ToString());
        dat.add("SystemInfo/graphicsDeviceVendor", SystemInfo.graphicsDeviceVendor.ToString());
        dat.add("SystemInfo/graphicsDeviceVendorID", SystemInfo.graphicsDeviceVendorID.ToString());
        dat.add("SystemInfo/graphicsDeviceVersion", SystemInfo.graphicsDeviceVersion.ToString());
        dat.add("SystemInfo/graphicsMemorySize", SystemInfo.graphicsMemorySize.ToString());
        dat.add("SystemInfo/graphicsMultiThreaded", SystemInfo.graphicsMultiThreaded.ToString());
        dat.add("SystemInfo/graphicsShaderLevel", SystemInfo.graphicsShaderLevel.ToString());
        dat.add("SystemInfo/graphicsUVStartsAtTop", SystemInfo.graphicsUVStartsAtTop.ToString());
        dat.add("SystemInfo/hasDynamicUniformArrayIndexingInFragmentShaders", SystemInfo.hasDynamicUniformArrayIndexingInFragmentShaders.ToString());
        dat.add("SystemInfo/hasHiddenSurfaceRemovalOnGPU", SystemInfo.hasHiddenSurfaceRemovalOnGPU.ToString());
        dat.add("SystemInfo/maxCubemapSize", SystemInfo.maxCubemapSize.ToString());
        dat.add("SystemInfo/maxTextureSize", SystemInfo.maxTextureSize.ToString());
        dat.add("SystemInfo/npotSupport", SystemInfo.npotSupport.ToString());
        dat.add("SystemInfo/operatingSystem", SystemInfo.operatingSystem.ToString());
        dat.add("SystemInfo/operatingSystemFamily", SystemInfo.operatingSystemFamily.ToString());
        dat.add("SystemInfo/processorCount", SystemInfo.processorCount.ToString());
        dat.add("SystemInfo/processorFrequency", SystemInfo.processorFrequency.ToString());
        dat.add("SystemInfo/processorType", SystemInfo.processorType.ToString());
        dat.add("SystemInfo/supportedRenderTargetCount", SystemInfo.supportedRenderTargetCount.ToString());
        dat.add("SystemInfo/supports2DArrayTextures", SystemInfo.supports2DArrayTextures.ToString());
        dat.add("SystemInfo/supports32bitsIndexBuffer", SystemInfo.supports32bitsIndexBuffer.ToString());
        dat.add("SystemInfo/supports3DRenderTextures", SystemInfo.supports3DRenderTextures.ToString());
        dat.add("SystemInfo/supports3DTextures", SystemInfo.supports3DTextures.ToString());
        dat.add("SystemInfo/supportsAccelerometer", SystemInfo.supportsAccelerometer.ToString());
        dat.add("SystemInfo/supportsAsyncCompute", SystemInfo.supportsAsyncCompute.ToString());
        dat.add("SystemInfo/supportsAsyncGPUReadback", SystemInfo.supportsAsyncGPUReadback.ToString());
        dat.add("SystemInfo/supportsAudio", SystemInfo.supportsAudio.ToString());
        dat.add("SystemInfo/supportsComputeShaders", SystemInfo.supportsComputeShaders.ToString());
        dat.add("SystemInfo/supportsCubemapArrayTextures", SystemInfo.supportsCubemapArrayTextures.ToString());
        dat.add("SystemInfo/supportsGPUFence", SystemInfo.supportsGPUFence.ToString());
        dat.add("SystemInfo/supportsGyroscope", SystemInfo.supportsGyroscope.ToString());
        dat.add("SystemInfo/supportsHardwareQuadTopology", SystemInfo.supportsHardwareQuadTopology.ToString());
        dat.add("SystemInfo/supportsImageEffects", SystemInfo.supportsImageEffects.ToString());
        dat.add("SystemInfo/supportsInstancing", SystemInfo.supportsInstancing.ToString());
        dat.add("SystemInfo/supportsLocationService", SystemInfo.supportsLocationService.ToString());
        dat.add("SystemInfo/supportsMipStreaming", SystemInfo.supportsMipStreaming.ToString());
        dat.add("SystemInfo/supportsMotionVectors", SystemInfo.supportsMotionVectors.ToString());
        dat.add("SystemInfo/supportsMultisampleAutoResolve", SystemInfo.supportsMultisampleAutoResolve.ToString());
        dat.add("SystemInfo/supportsMultisampledTextures", SystemInfo.supportsMultisampledTextures.ToString());
        dat.add("SystemInfo/supportsRawShadowDepthSampling", SystemInfo.supportsRawShadowDepthSampling.ToString());
        dat.add("SystemInfo/supportsRenderToCubemap", SystemInfo.supportsRenderToCubemap.ToString());
        dat.add("SystemInfo/supportsSeparatedRenderTargetsBlend", SystemInfo.supportsSeparatedRenderTargetsBlend.ToString());
        dat.add("SystemInfo/supportsShadows", SystemInfo.supportsShadows.ToString());
        dat.add("SystemInfo/supportsSparseTextures", SystemInfo.supportsSparseTextures.ToString());
        dat.add("SystemInfo/supportsTextureWrapMirrorOnce", SystemInfo.supportsTextureWrapMirrorOnce.ToString());
        dat.add("SystemInfo/supportsVibration", SystemInfo.supportsVibration.ToString());
        dat.add("SystemInfo/systemMemorySize", SystemInfo.systemMemorySize.ToString());
        dat.add("SystemInfo/unsupportedIdentifier", "n/a");
        dat.add("SystemInfo/usesReversedZBuffer", SystemInfo.usesReversedZBuffer.ToString());
        dat.add("SystemInfo/usesReversedZBuffer", SystemInfo.usesReversedZBuffer.ToString());

        // The true flag makes JsonUtility pretty-print the report, so it reads line by line in the
        // admin log.
        return JsonUtility.ToJson(dat, true);
    }

    // admin
    public static void admin_log(string str)
    {
        // Log lines are dropped when there is no singleton or the user lacks admin; the text grows
        // without limit until AdminLogClose clears it.
        if (!instance)
        {
            return;
        }
        if (!admin)
        {
            return;
        }

        // Each entry is appended with a trailing newline.
        instance.AdminLogText.text += str + "\n";
    }
    /// <summary>
    /// Shows the device report in the admin log and also sends it to the server as a ping.
    /// </summary>
    public void AdminLogInfo()
    {
        string str = AdminAllInfo();
        admin_log(str);
        Dictionary<string, string> post = new Dictionary<string, string>();
        post.Add("action", "ping");
        post.Add("info", str);
        app.call(post);
    }
    /// <summary>
    /// Called from Start as well, so the panel starts empty and hidden.
    /// </summary>
    public void AdminLogClose()
    {
        AdminLogText.text = "";
        AdminLogObject.SetActive(false);
    }
    /// <summary>
    /// Only shows the panel; existing log text is kept.
    /// </summary>
    public void AdminLogOpen()
    {
        AdminLogObject.SetActive(true);
    }
}
