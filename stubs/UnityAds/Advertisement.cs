// Stands in for Unity Ads (UnityEngine.Advertisements): Initialize does nothing; Show shows no ad and reports Finished on a later frame.
using System;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback { get; set; }
    }

    public static class Advertisement
    {
        public static void Initialize(string gameId, bool testMode = false) { }

        public static void Show(string placementId = null, ShowOptions showOptions = null)
        {
            if (showOptions != null && showOptions.resultCallback != null)
                Engine.Post(() => showOptions.resultCallback(ShowResult.Finished));
        }
    }
}
