// Stands in for Unity's UnityEngine.EventSystems (EventSystem, PointerEventData, RaycastResult): no UI is drawn, so no pointer is ever over UI.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // The first active, enabled event system.
        public static EventSystem current
        {
            get
            {
                foreach (var e in FindObjectsOfType<EventSystem>()) if (e.isActiveAndEnabled) return e;
                return null;
            }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        public bool IsPointerOverGameObject() => false;
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position;
    }

    public struct RaycastResult { }
}
