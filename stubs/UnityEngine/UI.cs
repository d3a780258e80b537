// Stands in for Unity's uGUI (UnityEngine.UI widgets, Canvas, CanvasGroup): they keep their state and callbacks; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Widget state changes only through property setters: InputField, Dropdown and Scrollbar clamp
    /// or trim the new value and fire onValueChanged synchronously from the setter, Dropdown copies
    /// the chosen option into its caption, and Selectable.Select only records the object on
    /// EventSystem.current, with no layout, raycasting or navigation running behind any of it.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        public bool overrideSorting;
        // Layout is not computed here, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : MonoBehaviour
    {
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        float a = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        static Material uiDefault;
        Material mat;
        public Color color = Color.white;
        public static Material defaultGraphicMaterial { get { if (uiDefault == null) uiDefault = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" }; return uiDefault; } }
        public virtual Material material { get => mat != null ? mat : defaultGraphicMaterial; set => mat = value; }
        public virtual Texture mainTexture => null;
    }

    public abstract class MaskableGraphic : Graphic { public bool maskable = true; }

    public class Text : MaskableGraphic
    {
        string t = "";
        public virtual string text { get => t; set => t = value ?? ""; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        float fill = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => over != null ? over : sprite; set => over = value; }
        Sprite over;
        public Type type = Type.Simple;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public override Texture mainTexture => texture;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic { get; set; }
        public virtual void Select() { var es = EventSystems.EventSystem.current; if (es != null) es.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable { }

    public class InputField : Selectable
    {
        [System.Serializable] public class OnChangeEvent : UnityEvent<string> { }
        string t = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public int characterLimit;
        public Text textComponent { get; set; }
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
        public int value
        {
            get => v;
            set
            {
                if (value == v || options.Count == 0) return;
                v = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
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

    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize = new Vector2(100f, 100f);
        int count = 2;
        public int constraintCount { get => count; set => count = Mathf.Max(1, value); }
    }
}
