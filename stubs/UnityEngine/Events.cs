// Stands in for Unity's UnityEngine.Events (UnityEvent, UnityAction): listeners added at run time, called in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [System.Serializable] public abstract class UnityEventBase
    {
        internal readonly List<System.Delegate> calls = new List<System.Delegate>();
    }

    [System.Serializable] public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in calls.ToArray()) c(arg0); }
    }
}
