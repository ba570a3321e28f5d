// Stand-in for UnityEngine.EventSystems: UI raycasts with rect maths and a per-frame mouse pass that sends hover, press, click, drag and scroll events.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is not kept, unlike Unity, whose BaseEventData stores it for
        /// currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
        // Clears the "used" mark; nothing here reads that mark, so there is nothing to clear.
        public void Reset() { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public Camera pressEventCamera => pointerPressRaycast.module;
        internal readonly List<GameObject> hovered = new List<GameObject>();
        internal GameObject pointerClick, pointerDrag;
        internal bool dragging, eligibleForClick;
        internal float clickTime;
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        /// <summary>
        /// A Camera here, while Unity's RaycastResult.module is the BaseRaycaster that made the
        /// hit, whose eventCamera gives the camera.
        /// </summary>
        public Camera module;
        public float index;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;
    }

    /// <summary>
    /// Internal and taking Action&lt;T&gt; here; Unity's ExecuteEvents is public and takes an
    /// EventFunction&lt;T&gt; delegate.
    /// </summary>
    internal static class ExecuteEvents
    {
        // Runs the handler on every active component of the object that implements it; true when there was one.
        public static bool Execute<T>(GameObject target, BaseEventData data, Action<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (!(c is T handler) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                any = true;
                try { functor(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        // The object itself or its nearest parent that has a handler of this kind.
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (Component c in t.GetComponents<Component>())
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData data, Action<T> functor) where T : IEventSystemHandler
        {
            GameObject target = GetEventHandler<T>(root);
            return target != null && Execute(target, data, functor) ? target : null;
        }
    }

    public partial class EventSystem : UIBehaviour
    {
        private const int DragThreshold = 10;
        private static EventSystem s_Current;
        private GameObject m_Selected;
        private bool m_SelectionGuard;
        private PointerEventData m_Pointer;
        private Vector2 m_LastPosition;
        private int m_ProcessedFrame = -1;
        private readonly List<RaycastResult> m_Hits = new List<RaycastResult>();

        public static EventSystem current
        {
            get
            {
                // Falls back to a scene search when unset or disabled. Unity keeps a list of
                // enabled event systems and returns the first, so there the earliest enabled one
                // is current, not the latest.
                if (s_Current == null || !s_Current.isActiveAndEnabled) s_Current = Object.FindObjectOfType<EventSystem>();
                return s_Current;
            }
            set => s_Current = value;
        }

        private void OnEnable() => s_Current = this;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        private void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            // A nested call during select or deselect returns silently here; Unity logs an error
            // before returning.
            if (m_SelectionGuard || selected == m_Selected) return;
            m_SelectionGuard = true;
            ExecuteEvents.Execute<IDeselectHandler>(m_Selected, data, h => h.OnDeselect(data));
            m_Selected = selected;
            ExecuteEvents.Execute<ISelectHandler>(m_Selected, data, h => h.OnSelect(data));
            m_SelectionGuard = false;
        }

        public bool IsPointerOverGameObject()
        {
            m_Hits.Clear();
            // Raycasts afresh at the current mouse position, whereas Unity asks the current input
            // module, which checks the last processed pointer's pointerEnter.
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, m_Hits);
            return m_Hits.Count > 0;
        }

        // Every live, raycast-target graphic under an enabled canvas whose rect holds the point, topmost first:
        // higher canvas sorting order first, then later in the hierarchy (drawn later) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(Graphic g, Canvas canvas, int order, List<int> path)>();
            // No GraphicRaycaster is needed on the canvas, unlike Unity, where only canvases
            // carrying one are hit.
            foreach (Graphic g in Object.FindObjectsOfType<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                Canvas canvas = g.GetComponentInParent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled || g.canvasRenderer == null || g.canvasRenderer.cull) continue;
                if (!Contains(g.rectTransform, eventData.position, canvas.eventCamera)) continue;
                if (!CanvasGroup.Allows(g.transform, cg => cg.blocksRaycasts)) continue;
                hits.Add((g, canvas, canvas.EffectiveSortingOrder, HierarchyPath(g.transform)));
            }
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : ComparePaths(b.path, a.path));
            for (int i = 0; i < hits.Count; i++)
                raycastResults.Add(new RaycastResult
                {
                    gameObject = hits[i].g.gameObject,
                    module = hits[i].canvas.eventCamera,
                    index = i,
                    depth = hits[i].path.Count,
                    sortingOrder = hits[i].order,
                    screenPosition = eventData.position,
                    worldPosition = hits[i].g.transform.position,
                });
        }

        private static bool Contains(RectTransform rt, Vector2 point, Camera cam)
        {
            if (rt == null) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var p = new Vector2[4];
            for (int i = 0; i < 4; i++) p[i] = cam == null ? (Vector2)corners[i] : (Vector2)cam.WorldToScreenPoint(corners[i]);
            // Inside a convex quad when the point is on the same side of every edge.
            float sign = 0f;
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = p[i], b = p[(i + 1) % 4];
                float cross = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);
                if (Mathf.Abs(cross) < 1e-6f) continue;
                if (sign == 0f) sign = Mathf.Sign(cross);
                else if (Mathf.Sign(cross) != sign) return false;
            }
            return sign != 0f;
        }

        private static List<int> HierarchyPath(Transform t)
        {
            var path = new List<int>();
            for (; t != null; t = t.parent) path.Add(t.GetSiblingIndex());
            path.Reverse();
            return path;
        }

        // Later in a depth-first walk of the hierarchy compares greater.
        private static int ComparePaths(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }

        private void Update()
        {
            // The event system runs the mouse pass itself; Unity's Update processes through an
            // input module component, such as StandaloneInputModule, and does nothing without one.
            if (current == this) ProcessPointer();
        }

        // The mouse pass on the topmost raycast hit, at most once per frame (the EventSystem's Update runs it).
        public static void ProcessPointer()
        {
            EventSystem es = current;
            if (es == null || es.m_ProcessedFrame == Time.frameCount) return;
            es.m_ProcessedFrame = Time.frameCount;
            es.ProcessMouse();
        }

        private void ProcessMouse()
        {
            PointerEventData e = m_Pointer ??= new PointerEventData(this);
            Vector2 pos = Input.mousePosition;
            e.delta = pos - m_LastPosition;
            m_LastPosition = pos;
            e.position = pos;
            // Only the left button is handled; Unity's mouse input module also sends events for
            // the right and middle buttons.
            e.button = PointerEventData.InputButton.Left;
            e.scrollDelta = Input.mouseScrollDelta;
            m_Hits.Clear();
            RaycastAll(e, m_Hits);
            e.pointerCurrentRaycast = m_Hits.Count > 0 ? m_Hits[0] : default;
            GameObject over = e.pointerCurrentRaycast.gameObject;

            UpdateHover(e, over);

            if (Input.GetMouseButtonDown(0))
            {
                e.pressPosition = pos;
                e.pointerPressRaycast = e.pointerCurrentRaycast;
                e.eligibleForClick = true;
                e.dragging = false;
                GameObject selectTarget = ExecuteEvents.GetEventHandler<ISelectHandler>(over);
                if (selectTarget != m_Selected) SetSelectedGameObject(null, e);
                GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                GameObject press = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(over, e, h => h.OnPointerDown(e)) ?? click;
                float now = Time.unscaledTime;
                e.clickCount = press != null && press == e.pointerPress && now - e.clickTime < 0.3f ? e.clickCount + 1 : 1;
                e.clickTime = now;
                e.pointerPress = press;
                e.pointerClick = click;
                e.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                // Selects whatever select handler is under the press. In Unity the input module
                // only deselects, and a Selectable selects itself in OnPointerDown when
                // interactable.
                if (selectTarget != null) SetSelectedGameObject(selectTarget, e);
            }

            if (Input.GetMouseButton(0) && e.pointerDrag != null)
            {
                if (!e.dragging && (pos - e.pressPosition).sqrMagnitude >= DragThreshold * DragThreshold)
                {
                    ExecuteEvents.Execute<IBeginDragHandler>(e.pointerDrag, e, h => h.OnBeginDrag(e));
                    e.dragging = true;
                    e.eligibleForClick = false;
                }
                if (e.dragging && e.delta.sqrMagnitude > 0f) ExecuteEvents.Execute<IDragHandler>(e.pointerDrag, e, h => h.OnDrag(e));
            }

            if (Input.GetMouseButtonUp(0))
            {
                ExecuteEvents.Execute<IPointerUpHandler>(e.pointerPress, e, h => h.OnPointerUp(e));
                if (e.eligibleForClick && e.pointerClick != null && e.pointerClick == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
                    ExecuteEvents.Execute<IPointerClickHandler>(e.pointerClick, e, h => h.OnPointerClick(e));
                // No drop event is sent here; Unity runs IDropHandler up the hierarchy under the
                // pointer before ending a drag.
                if (e.dragging) ExecuteEvents.Execute<IEndDragHandler>(e.pointerDrag, e, h => h.OnEndDrag(e));
                e.eligibleForClick = e.dragging = false;
                e.pointerPress = e.pointerClick = e.pointerDrag = null;
            }

            if (e.scrollDelta.sqrMagnitude > 0f)
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(over, e, h => h.OnScroll(e));
        }

        // Exit goes to the hovered objects that are no longer the hit or its parents (deepest first), enter to the new ones.
        private void UpdateHover(PointerEventData e, GameObject over)
        {
            var now = new List<GameObject>();
            for (Transform t = over != null ? over.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            for (int i = e.hovered.Count - 1; i >= 0; i--)
            {
                GameObject old = e.hovered[i];
                if (old != null && now.Contains(old)) continue;
                e.hovered.RemoveAt(i);
                ExecuteEvents.Execute<IPointerExitHandler>(old, e, h => h.OnPointerExit(e));
            }
            e.pointerEnter = over;
            for (int i = now.Count - 1; i >= 0; i--)
            {
                if (e.hovered.Contains(now[i])) continue;
                e.hovered.Add(now[i]);
                ExecuteEvents.Execute<IPointerEnterHandler>(now[i], e, h => h.OnPointerEnter(e));
            }
        }
    }
}
