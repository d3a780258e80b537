// Stands in for the Facebook SDK for Unity (Facebook.Unity): a sign-in service with one stand-in user and their friends.
// Answers are built from that state and come back on a later frame (Engine.Post).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void HideUnityDelegate(bool isUnityShown);
    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET }

    public interface IResult { string Error { get; } bool Cancelled { get; } string RawResult { get; } }
    public interface ILoginResult : IResult { }
    public interface IGraphResult : IResult { }
    public interface IShareResult : IResult { string PostId { get; } }
    public interface IAppRequestResult : IResult { IEnumerable<string> To { get; } }

    class Result : ILoginResult, IGraphResult, IShareResult, IAppRequestResult
    {
        public string Error { get; set; }
        public bool Cancelled { get; set; }
        public string RawResult { get; set; }
        public string PostId { get; set; }
        public IEnumerable<string> To { get; set; }
    }

    public class AccessToken
    {
        public static AccessToken CurrentAccessToken { get; internal set; }
        public string UserId { get; private set; }
        public IEnumerable<string> Permissions { get; private set; }

        internal AccessToken(string userId, IEnumerable<string> permissions)
        {
            UserId = userId; Permissions = permissions;
        }

        public override string ToString() { return "AccessToken(" + UserId + ", " + string.Join(",", Permissions) + ")"; }
    }

    public static class FB
    {
        // The stand-in's own user and friends.
        public const string UserId = "1000001";
        public const string UserName = "Stand-in User";
        public static readonly Dictionary<string, string> Friends = new Dictionary<string, string> {
            { "1000002", "Stand-in Friend One" }, { "1000003", "Stand-in Friend Two" } };

        /// Every LogAppEvent call: name, value to sum, parameters.
        public static readonly List<(string name, float? value, Dictionary<string, object> parameters)> AppEvents =
            new List<(string, float?, Dictionary<string, object>)>();

        public static bool IsInitialized { get; private set; }
        public static bool IsLoggedIn { get { return AccessToken.CurrentAccessToken != null; } }
        static int counter;

        static void Answer<T>(FacebookDelegate<T> callback, Result r) where T : IResult
        {
            // An error answers with the Graph API's error body as well.
            if (r.Error != null) r.RawResult = "{\"error\":{\"message\":\"" + r.Error + "\"}}";
            if (callback != null) Engine.Post(() => callback((T)(IResult)r));
        }

        public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
        {
            IsInitialized = true;
            if (onInitComplete != null) Engine.Post(() => onInitComplete());
        }

        /// <summary>
        /// The body is empty in this stub; the SDK's ActivateApp reports an app activation to
        /// Facebook.
        /// </summary>
        public static void ActivateApp() { }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            AppEvents.Add((logEvent, valueToSum, parameters));
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            Result r = new Result();
            // Calling this before Init gives an error result here; the SDK instead throws, because
            // its Facebook object is not loaded yet.
            if (!IsInitialized) r.Error = "FB.Init has not been called";
            else
            {
                List<string> perms = permissions == null ? new List<string>() : permissions.ToList();
                // No login dialog is shown and the user can't cancel: every permission asked for
                // is granted at once, unlike the SDK.
                AccessToken.CurrentAccessToken = new AccessToken(UserId, perms);
                r.RawResult = "{\"user_id\":\"" + UserId + "\",\"permissions\":\"" + string.Join(",", perms) + "\"}";
            }
            Answer(callback, r);
        }

        public static void LogOut() { AccessToken.CurrentAccessToken = null; }

        /// Graph API: "/me" (fields id, name, picture) and "/{user-id}/friends".
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
        {
            Result r = new Result();
            // Unlike the SDK, which sends the query to the Graph API, nothing leaves the machine:
            // only the paths below are answered, and method and formData are ignored.
            string path = query.Split('?')[0].TrimEnd('/');
            string fields = query.Contains("fields=") ? query.Substring(query.IndexOf("fields=") + 7) : "id,name";
            if (!IsLoggedIn) r.Error = "An active access token must be used";
            else if (path == "/me" || path == "/" + UserId)
            {
                List<string> parts = new List<string>();
                if (fields.Contains("id")) parts.Add("\"id\":\"" + UserId + "\"");
                if (fields.Contains("name")) parts.Add("\"name\":\"" + UserName + "\"");
                if (fields.Contains("picture"))
                    parts.Add("\"picture\":{\"data\":{\"url\":\"https://graph.facebook.com/" + UserId + "/picture\"}}");
                r.RawResult = "{" + string.Join(",", parts) + "}";
            }
            else if (path == "/me/friends" || path == "/" + UserId + "/friends")
            {
                r.RawResult = "{\"data\":[" + string.Join(",", Friends.Select(f => "{\"id\":\"" + f.Key + "\",\"name\":\"" + f.Value + "\"}"))
                    + "],\"summary\":{\"total_count\":" + Friends.Count + "}}";
            }
            else r.Error = "Unknown path " + path;
            Answer(callback, r);
        }

        public static void ShareLink(Uri contentURL = null, string contentTitle = "", string contentDescription = "", Uri photoURL = null, FacebookDelegate<IShareResult> callback = null)
        {
            Result r = new Result();
            if (!IsLoggedIn) r.Error = "Not logged in";
            else
            {
                r.PostId = UserId + "_" + (++counter);
                r.RawResult = "{\"postId\":\"" + r.PostId + "\"}";
            }
            Answer(callback, r);
        }

        /// The request dialog sends to the given recipients, or else to every friend of the stand-in user.
        public static void AppRequest(string message, IEnumerable<string> to = null, IEnumerable<object> filters = null, IEnumerable<string> excludeIds = null,
            int? maxRecipients = null, string data = "", string title = "", FacebookDelegate<IAppRequestResult> callback = null)
        {
            Result r = new Result();
            if (!IsLoggedIn) r.Error = "Not logged in";
            else
            {
                // Unlike the SDK, no dialog is shown, and message, filters, excludeIds,
                // maxRecipients, data and title are ignored.
                List<string> ids = (to ?? Friends.Keys).ToList();
                r.To = ids;
                r.RawResult = "{\"request\":\"request-" + (++counter) + "\",\"to\":\"" + string.Join(",", ids) + "\"}";
            }
            Answer(callback, r);
        }
    }
}
