// Stands in for Unity Ads (UnityEngine.Advertisements): records the game id; Show shows no ad and reports Finished on a later frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback { get; set; }
    }

    public static class Advertisement
    {
        public static string gameId { get; private set; }
        public static bool testMode { get; private set; }
        public static bool isInitialized { get { return gameId != null; } }
        /// Every placement shown, in order.
        public static readonly List<string> Shown = new List<string>();

        public static void Initialize(string gameId, bool testMode = false)
        {
            Advertisement.gameId = gameId;
            Advertisement.testMode = testMode;
        }

        public static void Show(string placementId = null, ShowOptions showOptions = null)
        {
            Shown.Add(placementId);
            if (showOptions != null && showOptions.resultCallback != null)
                Engine.Post(() => showOptions.resultCallback(ShowResult.Finished));
        }
    }
}
