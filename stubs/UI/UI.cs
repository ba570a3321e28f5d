// Stand-in for UnityEngine.UI (Graphic, Image, Selectable, Button, Toggle, Slider, ScrollRect, Mask): state and the pointer-driven behaviour.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : UIBehaviour
    {
        [SerializeField] protected Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// With no material set this gives null, where Unity's Graphic falls back to its default
        /// material.
        /// </summary>
        public Material material { get; set; }
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginVertical { Bottom, Top }

        private float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    // Like Unity's, a selectable takes the press and its release, so they do not reach the objects behind it.
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        // As the editor does when the component is added, the target defaults to the Graphic beside it.
        public Graphic targetGraphic
        {
            get
            {
                if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
                return m_TargetGraphic;
            }
            set => m_TargetGraphic = value;
        }

        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);

        public virtual bool IsInteractable() => interactable && CanvasGroup.Allows(transform, g => g.interactable);

        protected bool Accepts(PointerEventData e) => e.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable();

        /// <summary>
        /// This is an empty body, and so is OnPointerUp. On a left press Unity's Selectable also
        /// selects the object, and it updates its visual state on press and on release.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick ??= new ButtonClickedEvent(); set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (Accepts(eventData)) onClick.Invoke();
        }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleEvent m_OnValueChanged = new ToggleEvent();
        public ToggleEvent onValueChanged { get => m_OnValueChanged ??= new ToggleEvent(); set => m_OnValueChanged = value; }

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// Unlike Unity's Toggle, this updates no toggle group and no checkmark graphic.
        /// </summary>
        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(value);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (Accepts(eventData)) isOn = !isOn;
        }
    }

    // A left-to-right slider: a press or drag on it moves the value to the pointer.
    public partial class Slider : Selectable, IDragHandler
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();
        public SliderEvent onValueChanged { get => m_OnValueChanged ??= new SliderEvent(); set => m_OnValueChanged = value; }

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, false); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, false); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, false); } }
        public virtual float value { get => m_Value; set => Set(value, true); }

        private void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, Mathf.Min(m_MinValue, m_MaxValue), Mathf.Max(m_MinValue, m_MaxValue));
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }

        /// <summary>
        /// The pointer maps onto the slider's own rect, so the value always jumps to it. Unity maps
        /// onto the handle or fill area and keeps the grab offset when the handle itself is
        /// pressed.
        /// </summary>
        private void SetFromPointer(PointerEventData e)
        {
            if (!Accepts(e)) return;
            RectTransform area = transform as RectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, e.pressEventCamera, out Vector2 local)) return;
            Rect r = area.rect;
            value = Mathf.Lerp(minValue, maxValue, Mathf.InverseLerp(r.xMin, r.xMax, local.x));
        }

        public override void OnPointerDown(PointerEventData eventData) => SetFromPointer(eventData);
        public virtual void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);
    }

    public partial class Mask : UIBehaviour
    {
    }

    // Scrolls its content inside the viewport by drag or wheel, clamped to the content's edges.
    public partial class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// Dragging never sets this here: content stops when the pointer does and is always clamped
        /// to the edges. Unity's default is elastic edges with inertia driven by this velocity.
        /// </summary>
        public Vector2 velocity { get; set; }
        private bool dragging;

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // The view rect and the content's bounds, both in the view's local space.
        private void Bounds(out Vector2 viewMin, out Vector2 viewMax, out Vector2 contentMin, out Vector2 contentMax)
        {
            Rect v = View.rect;
            viewMin = v.min; viewMax = v.max;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            contentMin = new Vector2(float.MaxValue, float.MaxValue);
            contentMax = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 c in corners)
            {
                Vector3 l = View.InverseTransformPoint(c);
                contentMin = Vector2.Min(contentMin, l);
                contentMax = Vector2.Max(contentMax, l);
            }
        }

        private float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            Bounds(out Vector2 vMin, out Vector2 vMax, out Vector2 cMin, out Vector2 cMax);
            float hidden = (cMax[axis] - cMin[axis]) - (vMax[axis] - vMin[axis]);
            if (hidden <= 0f) return vMin[axis] > cMin[axis] ? 1f : 0f;
            return (vMin[axis] - cMin[axis]) / hidden;
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds(out Vector2 vMin, out Vector2 vMax, out Vector2 cMin, out Vector2 cMax);
            float hidden = (cMax[axis] - cMin[axis]) - (vMax[axis] - vMin[axis]);
            Vector2 p = content.anchoredPosition;
            p[axis] += vMin[axis] - value * hidden - cMin[axis];
            content.anchoredPosition = p;
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(GetNormalized(0), GetNormalized(1));
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        public void StopMovement() => velocity = Vector2.zero;

        private void MoveContent(Vector2 delta)
        {
            if (content == null) return;
            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            content.anchoredPosition += delta;
            Bounds(out Vector2 vMin, out Vector2 vMax, out Vector2 cMin, out Vector2 cMax);
            Vector2 fix = Vector2.zero;
            for (int a = 0; a < 2; a++)
            {
                if (cMax[a] - cMin[a] <= vMax[a] - vMin[a]) fix[a] = a == 0 ? vMin[a] - cMin[a] : vMax[a] - cMax[a];
                else if (cMin[a] > vMin[a]) fix[a] = vMin[a] - cMin[a];
                else if (cMax[a] < vMax[a]) fix[a] = vMax[a] - cMax[a];
            }
            content.anchoredPosition += fix;
        }

        /// <summary>
        /// Any mouse button starts a drag here, while Unity's ScrollRect ignores drags with buttons
        /// other than the left one.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { dragging = true; velocity = Vector2.zero; }
        /// <summary>
        /// The screen-pixel delta moves the content directly, without the conversion into the
        /// viewport's local space that Unity makes.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { if (dragging) MoveContent(eventData.delta); }
        public virtual void OnEndDrag(PointerEventData eventData) => dragging = false;

        public virtual void OnScroll(PointerEventData eventData)
        {
            Vector2 d = eventData.scrollDelta;
            d.y *= -1f;
            if (vertical && !horizontal && Mathf.Abs(d.x) > Mathf.Abs(d.y)) d.y = d.x;
            if (horizontal && !vertical && Mathf.Abs(d.y) > Mathf.Abs(d.x)) d.x = d.y;
            MoveContent(d * scrollSensitivity);
        }
    }
}
