// Stand-in for Unity's UI: UnityEngine.EventSystems (pointer events), UnityEngine.UI (uGUI graphics,
// buttons, layout) and TMPro (TextMesh Pro texts and input field). Nothing is drawn or laid out:
// components hold their values. The host presses a button by calling
// button.OnPointerClick(new PointerEventData()), and calls OnPointerDown/OnPointerUp on the
// IPointerDownHandler/IPointerUpHandler components of an object for touches on it.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => enabled && gameObject.activeInHierarchy;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        // For the host: a press or touch not routed through an EventSystem.
        public PointerEventData() : base(null) { }
        public Vector2 position { get; set; }
        public int pointerId { get; set; }
    }
}

namespace UnityEngine
{
    // Alpha set by Graphic.CrossFadeAlpha (applied at once: no fading here).
    public class CanvasRenderer
    {
        private readonly UI.Graphic graphic;
        internal CanvasRenderer(UI.Graphic graphic) { this.graphic = graphic; }
        public float GetAlpha() => graphic.crossFadeAlpha;
        public void SetAlpha(float alpha) => graphic.crossFadeAlpha = alpha;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public static Material defaultGraphicMaterial { get; } = new Material(Shader.Find("UI/Default"));

        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private Material m_Material;
        [NonSerialized] internal float crossFadeAlpha = 1f;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material != null ? m_Material : defaultGraphicMaterial; set => m_Material = value; }
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        public CanvasRenderer canvasRenderer => new CanvasRenderer(this);

        // The target alpha is kept at once (see canvasRenderer.GetAlpha()).
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { crossFadeAlpha = alpha; }
        public virtual void SetNativeSize() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [field: SerializeField] public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private float m_FillAmount = 1f;
        [field: SerializeField] public Sprite sprite { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        [field: SerializeField] public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public virtual bool IsInteractable() => m_Interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        // How the host presses a button: onClick runs only when the button is active and interactable.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        [field: SerializeField] public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
    }

    public class LayoutElement : UIBehaviour
    {
        [field: SerializeField] public bool ignoreLayout { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        public virtual string text { get => m_text; set => m_text = value; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        [field: SerializeField] public int sortingLayerID { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
    }

    // The host types into a field as a player would: it sets `text` (which raises onValueChanged),
    // then calls onEndEdit.Invoke(text) (and onSubmit.Invoke(text) for an Enter key).
    public class TMP_InputField : Selectable
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (value == m_Text) return;
                m_Text = value;
                m_OnValueChanged.Invoke(m_Text);
            }
        }
    }
}
