// Stands in for Unity's uGUI (UnityEngine.UI widgets, Canvas, CanvasGroup): they keep their state and callbacks; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder;
        public bool overrideSorting;
        public float planeDistance = 100f;
        public float scaleFactor = 1f;
        // Layout is not computed here, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : MonoBehaviour
    {
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        float a = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public class Font : Object
    {
        internal Font() { }
        public Font(string name) { this.name = name; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        static Material uiDefault;
        Material mat;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public static Material defaultGraphicMaterial { get { if (uiDefault == null) uiDefault = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" }; return uiDefault; } }
        public virtual Material material { get => mat != null ? mat : defaultGraphicMaterial; set => mat = value; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic { public bool maskable = true; }

    public class Text : MaskableGraphic
    {
        string t = "";
        public virtual string text { get => t; set => t = value ?? ""; }
        public Font font { get; set; }
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public bool supportRichText = true;
        public bool resizeTextForBestFit;
        public float lineSpacing = 1f;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => over != null ? over : sprite; set => over = value; }
        Sprite over;
        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;
        public bool preserveAspect;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic { get; set; }
        public bool IsInteractable() => interactable;
        public virtual void Select() { var es = EventSystems.EventSystem.current; if (es != null) es.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        [System.Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        [System.Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [System.Serializable] public class SubmitEvent : UnityEvent<string> { }
        string t = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public int characterLimit;
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        // Setting the text updates the shown text and reports a change, as typing does.
        public string text
        {
            get => t;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == t) return;
                t = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Dropdown : Selectable
    {
        [System.Serializable] public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }
        [System.Serializable] public class DropdownEvent : UnityEvent<int> { }
        int v;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        public Text captionText { get; set; }
        public Image captionImage { get; set; }
        public int value { get => v; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool notify)
        {
            if (input == v || options.Count == 0) return;
            v = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }
        public void RefreshShownValue()
        {
            OptionData d = options.Count > 0 ? options[Mathf.Clamp(v, 0, options.Count - 1)] : null;
            if (captionText != null) captionText.text = d != null ? d.text ?? "" : "";
            if (captionImage != null) captionImage.sprite = d?.image;
        }
        public void ClearOptions() { options.Clear(); v = 0; RefreshShownValue(); }
        public void AddOptions(List<OptionData> list) { options.AddRange(list); RefreshShownValue(); }
        public void AddOptions(List<string> list) { foreach (var s in list) options.Add(new OptionData(s)); RefreshShownValue(); }
        public void AddOptions(List<Sprite> list) { foreach (var s in list) options.Add(new OptionData(s)); RefreshShownValue(); }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [System.Serializable] public class ScrollEvent : UnityEvent<float> { }
        float v, s = 0.2f;
        public Direction direction;
        public int numberOfSteps;
        public ScrollEvent onValueChanged = new ScrollEvent();
        public float size { get => s; set => s = Mathf.Clamp01(value); }
        public float value
        {
            get { float r = v; if (numberOfSteps > 1) r = Mathf.Round(r * (numberOfSteps - 1)) / (numberOfSteps - 1); return r; }
            set { float n = Mathf.Clamp01(value); if (n == v) return; v = n; onValueChanged.Invoke(this.value); }
        }
    }

    [System.Serializable] public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing = Vector2.zero;
        public Corner startCorner;
        public Axis startAxis;
        public Constraint constraint;
        int count = 2;
        public int constraintCount { get => count; set => count = Mathf.Max(1, value); }
    }
}
