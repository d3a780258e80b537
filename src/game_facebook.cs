/*
 * Wraps the Facebook Unity SDK for login, friends, invites, sharing and app events, reporting
 * outcomes through callbacks. Login is a chain: login asks for read permissions, AuthCallback
 * requests /me, fb_me stores the id and name and loads the profile picture, and fb_image_loaded
 * posts the picture and identity to the game server through app.call. Each request kind keeps one
 * pending callback field, which its handler calls once and then clears, so a second request
 * replaces the first one's callback. get_friends, invite and share check support_login, then the
 * SDK session; without a session they start a login and return without calling back.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;

using Facebook.Unity;

using Boomlagoon.JSON;

public class game_facebook : MonoBehaviour {
  /// <summary>
  /// ready gates LogEvent and is set as soon as AwakeFacebook runs, before FB.Init reports back.
  /// </summary>
  public bool ready;
  public bool support_login;

  string facebook_id = "";
  string facebook_name = "";

  /// <summary>
  /// login resets friends_loaded and friends, so each new session fetches the list again.
  /// </summary>
  bool friends_loaded;
  Dictionary<string, string> friends = new Dictionary<string, string>();

  System.Action<Dictionary<string, string>> friends_callback;
  System.Action<bool> login_callback;
  System.Action<bool> share_callback;
  System.Action<int> invite_callback;

  public void AwakeFacebook () {
    Debug.Log ("AwakeFacebook");
    ready = true;

    app.admin_log ("facebook.AwakeFacebook");

    // The SDK is initialized once; when it is already initialized, only the app activation is
    // sent.
    if (!FB.IsInitialized) {
      app.admin_log ("facebook.AwakeFacebook.!FB.IsInitialized");
      FB.Init (InitCallback, OnHideUnity);
    } else {
      app.admin_log ("facebook.AwakeFacebook.FB.IsInitialized");
      FB.ActivateApp ();
    }
  }

  public bool IsLoggedIn () {
    // Needs both a live SDK session and an id from InitCallback or fb_me, so the result stays
    // false between login and the /me answer.
    if (FB.IsLoggedIn && !string.IsNullOrEmpty (facebook_id)) {
      return true;
    }
    return false;
  }

  void InitCallback () {
    app.admin_log ("facebook.InitCallback");
    if (FB.IsInitialized) {
      app.admin_log ("facebook.InitCallback.FB.IsInitialized");
      FB.ActivateApp ();
      if (FB.IsLoggedIn) {
        app.admin_log ("facebook.InitCallback.FB.IsLoggedIn");
        // A session kept from earlier use restores the id here without a /me request;
        // facebook_name stays empty in that case.
        facebook_id = AccessToken.CurrentAccessToken.UserId;
        app.admin_log ("facebook.InitCallback.facebook_id=" + facebook_id);
      } else {
        app.admin_log ("facebook.InitCallback.!FB.IsLoggedIn");
      }
    } else {
      app.admin_log ("facebook.InitCallback.!FB.IsInitialized");
    }
  }

  void OnHideUnity (bool isGameShown) {}

  public void LogEvent (string category, string item_name, string item_value, float sum_value) {
    if (!ready) { return; }

    // The event carries a single parameter, item_name mapped to item_value, with sum_value as its
    // numeric value.
    Dictionary<string, object> pairs = new Dictionary<string, object> ();
    pairs [item_name] = item_value;

    FB.LogAppEvent (category, sum_value, pairs);
  }

  public KeyValuePair<string, string> get_friend (string facebook_id) {
    // Unknown ids give a pair of empty strings instead of an exception, so callers can test the
    // key for emptiness.
    if (!friends.ContainsKey (facebook_id)) {
      return new KeyValuePair<string, string> ("", "");
    }
    return new KeyValuePair<string, string> (facebook_id, friends [facebook_id]);
  }

  public void get_friends (Action<Dictionary<string, string>> callback) {
    if (!support_login) {
      if (callback != null) { callback (friends); }
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      return;
    }

    // Without a session this starts a login and drops the callback; the list is fetched only on a
    // later call.
    if (!FB.IsLoggedIn) {
      login ();
      return;
    }

    // Once loaded, the cached dictionary is returned with no new request.
    if (friends_loaded) {
      callback (friends);
      return;
    }

    friends_callback = callback;
    // Set before the request returns, so a second call while loading gets the dictionary as it is
    // then, without waiting. A request that fails clears it again.
    friends_loaded = true;

    app.ui.miniloader.Show ("Loading friends...");
    FB.API ("/" + facebook_id + "/friends", HttpMethod.GET, fb_friends);
  }
  protected void fb_friends (IResult result) {
    app.ui.miniloader.Hide ();

    // The raw response text is parsed directly, and a missing data array counts as failure.
    JSONObject jsonData = JSONObject.Parse (result.RawResult);

    if (jsonData == null || !jsonData.ContainsKey ("data")) {
      // On failure the flag is cleared so a later call retries, and the callback still receives
      // the dictionary, which may be empty.
      friends_loaded = false;
      if (friends_callback != null) { friends_callback (friends); }
      friends_callback = null;
      return;
    }

    JSONArray aFriends = jsonData.GetArray ("data");

    // Only the entries in this response's data array are read; no further pages are requested.
    for (int i = 0; i < aFriends.Length; i++) {
      JSONObject oFriend = aFriends [i].Obj;
      string id = helper.json_string (oFriend, "id");
      string name = helper.json_string (oFriend, "name");
      // Entries without an id or a name are skipped.
      if (!string.IsNullOrEmpty (id) && !string.IsNullOrEmpty (name)) {
        friends.Add (id, name);
      }
    }

    if (friends_callback != null) { friends_callback (friends); }
    friends_callback = null;
  }

  public void invite (Action<int> callback = null) {
    if (!support_login) {
      if (callback != null) { callback (0); }
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      return;
    }

    if (!FB.IsLoggedIn) {
      login ();
      return;
    }

    // Only one invite can be pending, because a second call overwrites this callback.
    invite_callback = callback;

    FB.AppRequest (
      "Come play this great game!",
      null,
      null,
      null,
      null,
      null,
      null,
      (IAppRequestResult result) => {
        invite_complate (result);
      }
    );
  }
  private void invite_complate (IAppRequestResult result) {
    // Cancelled, failed and empty results all report 0 recipients.
    if (result.Cancelled) {
      if (invite_callback != null) { invite_callback (0); }
      invite_callback = null;
      return;
    }
    if (!string.IsNullOrEmpty (result.Error)) {
      if (invite_callback != null) { invite_callback (0); }
      invite_callback = null;
      return;
    }
    if (string.IsNullOrEmpty (result.RawResult)) {
      if (invite_callback != null) { invite_callback (0); }
      invite_callback = null;
      return;
    }

    int count = 0;
    // The count is the number of recipient ids in result.To, so three chosen friends give the
    // callback 3.
    foreach (var item in result.To) {
      count++;
    }

    if (invite_callback != null) { invite_callback (count); }
    invite_callback = null;
  }

  public void share (string url, Action<bool> callback = null) {
    if (!support_login) {
      if (callback != null) { callback (false); }
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      return;
    }

    if (!FB.IsLoggedIn) {
      login ();
      return;
    }

    share_callback = callback;

    // The link is shared with an empty title and description, and the result goes to
    // share_complate.
    FB.ShareLink (new Uri (url), "", "", null, (IShareResult result) => {
      share_complate (result);
    });
  }

  private void share_complate (IShareResult result) {
    // Cancelled, failed and empty results report false.
    if (result.Cancelled) {
      if (share_callback != null) { share_callback (false); }
      share_callback = null;
      return;
    }
    if (!string.IsNullOrEmpty (result.Error)) {
      if (share_callback != null) { share_callback (false); }
      share_callback = null;
      return;
    }
    if (string.IsNullOrEmpty (result.RawResult)) {
      if (share_callback != null) { share_callback (false); }
      share_callback = null;
      return;
    }

    // A post id, a posted flag in the raw JSON, or neither, all end with true, so any non-empty
    // result without an error or a cancel counts as shared.
    if (!string.IsNullOrEmpty (result.PostId)) {
      if (share_callback != null) { share_callback (true); }
      share_callback = null;
      return;
    }

    var json = JSONObject.Parse (result.RawResult);
    if (helper.json_bool (json, "posted")) {
      if (share_callback != null) { share_callback (true); }
      share_callback = null;
      return;
    }

    if (share_callback != null) { share_callback (true); }
    share_callback = null;
  }

  public void login () {
    login (null);
  }
  public void login (System.Action<bool> callback) {

    app.admin_log ("facebook.login");

    if (!support_login) {
      app.admin_log ("facebook.login.!support_login");
      if (callback != null) { callback (false); }
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      return;
    }

    // Clears the id and the friends and logs out any existing session, so each login starts a fresh
    // permission request and IsLoggedIn stays false until /me answers.
    facebook_id = "";
    friends_loaded = false;
    friends = new Dictionary<string, string> ();
    if (FB.IsLoggedIn) {
      app.admin_log ("facebook.login.logout");
      FB.LogOut ();
    }

    login_callback = callback;

    app.ui.miniloader.Show ("Connecting to Facebook...");

    // These are the read permissions requested; the /friends request in get_friends relies on
    // user_friends.
    var perms = new List<string> ();
    perms.Add ("public_profile");
    perms.Add ("email");
    perms.Add ("user_friends");

    // The result arrives in AuthCallback, which continues the chain.
    FB.LogInWithReadPermissions (perms, AuthCallback);
  }

  public void server_response (string str, Hashtable extra) {
    // The server's answer is ignored, and this only hides the mini loader.
    app.ui.miniloader.Hide ();
  }

  public void fb_image_loaded  (game_cache_file file) {
    WWWForm form = new WWWForm ();
    Dictionary<string, string> info = new Dictionary<string, string> ();

    // If the picture failed to load, the form goes without image data and without
    // facebook_imagename, but the id and name are still sent.
    if (!file.error ()) {
      byte[] pngData = file.texture ().EncodeToPNG ();
      // The PNG goes under the field facebook_image, with the user id as its file name.
      form.AddBinaryData ("facebook_image", pngData, facebook_id + ".png", "text/plain");
      info.Add ("facebook_imagename", facebook_id);
    }

    info.Add ("action", "facebookConnect");
    info.Add ("facebook_id", facebook_id);
    info.Add ("facebook_name", facebook_name);

    app.call (info, server_response, form);
  }

  public string get_image_url (string user_id, bool rand = false) {
    string url = "";
    // Builds a 128 by 128 picture URL for the given user id.
    url = "https://graph.facebook.com/" + user_id + "/picture?width=128&height=128";
    if (rand) {
      // With rand, a number from 1 to 999998 is appended, so each load uses a distinct URL.
      url = url + "&rand=" + UnityEngine.Random.Range (1, 999999);
    }
    return url;
  }

  protected void fb_me (IResult result) {
    // A null, failed or cancelled result ends the login with an error message and reports false.
    if (result == null) {
      app.ui.miniloader.HideFast ();
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      if (login_callback != null) { login_callback (false); }
      login_callback = null;
      return;
    }
    if (!string.IsNullOrEmpty (result.Error)) {
      app.ui.miniloader.HideFast ();
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      if (login_callback != null) { login_callback (false); }
      login_callback = null;
      return;
    }
    if (result.Cancelled) {
      app.ui.miniloader.HideFast ();
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      if (login_callback != null) { login_callback (false); }
      login_callback = null;
      return;
    }

    if (!string.IsNullOrEmpty (result.RawResult)) {
      app.ui.miniloader.Hide ();

      JSONObject jsonData = JSONObject.Parse (result.RawResult);

      // The id and name come from the /me JSON, and IsLoggedIn turns true once the id is
      // non-empty.
      facebook_id = helper.json_string (jsonData, "id");
      facebook_name = helper.json_string (jsonData, "name");

      // The picture load and server upload carry on after this, and the login callback below
      // reports true without waiting for them.
      app.load (get_image_url (facebook_id, true), fb_image_loaded);

      Debug.Log ("facebook_id=" + facebook_id);
      Debug.Log ("facebook_name=" + facebook_name);

      if (login_callback != null) { login_callback (true); }
      login_callback = null;
      return;
    }

    // An empty raw result also counts as failure.
    app.ui.miniloader.HideFast ();
    app.ui.minierror.Show ("Ooops! Something went wrong!");
    if (login_callback != null) { login_callback (false); }
    login_callback = null;
  }
  private void AuthCallback (ILoginResult result) {
    app.admin_log ("facebook.AuthCallback");

    // Success is judged by the SDK session, not by the fields of result.
    if (FB.IsLoggedIn) {
      app.admin_log ("facebook.AuthCallback.FB.IsLoggedIn");

      app.ui.miniloader.Show ("Connecting to Facebook...");

      var aToken = AccessToken.CurrentAccessToken;

      app.admin_log ("facebook.AuthCallback.aToken=" + aToken);

      // The /me answer goes to fb_me, which finishes the login and calls login_callback.
      FB.API ("/me", HttpMethod.GET, fb_me);

      // The granted permissions are logged one by one.
      foreach (string perm in aToken.Permissions) {
        app.admin_log ("facebook.AuthCallback.perm=" + perm);
      }
    } else {
      app.admin_log ("facebook.AuthCallback=fail");
      app.ui.miniloader.HideFast ();
      app.ui.minierror.Show ("Ooops! Something went wrong!");
      if (login_callback != null) { login_callback (false); }
      login_callback = null;
    }
  }

}
