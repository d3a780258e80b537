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
        public bool IsPointerOverGameObject(int pointerId) => false;
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position, pressPosition, delta;
        public int pointerId, clickCount;
        public InputButton button;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public float distance;
        public Vector2 screenPosition;
        public bool isValid => gameObject != null;
    }
}
