// Stands in for the EZThread asset (DigitalRuby.Threading): runs work on a worker thread, its completion on the main thread.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace DigitalRuby.Threading
{
    public static class EZThread
    {
        /// Runs action on a worker thread; completion gets its result on the main thread in a later frame.
        /// An exception in action is logged and completion is not called.
        public static void ExecuteInBackground(Func<object> action, Action<object> completion)
        {
            Engine.Busy(1);  // with a fixed step, frames wait for the work: it costs no game time
            Task.Run(() =>
            {
                object result;
                try { result = action(); }
                catch (Exception e) { Engine.Post(() => Debug.LogException(e)); return; }
                finally { Engine.Busy(-1); }
                if (completion != null) Engine.Post(() => completion(result));
            });
        }
    }
}
