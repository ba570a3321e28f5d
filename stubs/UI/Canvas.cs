// Stand-in for UnityEngine's UI module core (Canvas, CanvasGroup, CanvasRenderer): plain state plus the root canvas rect.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        internal const float PlaneDistance = 100f;
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;

        internal Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform p = transform.parent; p != null; p = p.parent)
                {
                    Canvas c = p.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        // The camera a screen point goes through to reach this canvas's graphics (null: screen pixels are world units).
        internal Camera eventCamera
        {
            get
            {
                Canvas root = rootCanvas;
                return root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
            }
        }

        // The sorting order that orders this canvas's graphics against other canvases.
        internal int EffectiveSortingOrder
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && (c.overrideSorting || c.isRootCanvas)) return c.sortingOrder;
                }
                return sortingOrder;
            }
        }

        // A root screen-space canvas covers the screen: its rect is the screen size over the scale factor. With a camera
        // it stands in front of it, scaled so it fills the camera's view (orthographic cameras).
        internal void FitToScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            RectTransform rt = transform as RectTransform;
            if (rt == null) return;
            float s = scaleFactor <= 0f ? 1f : scaleFactor;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            Camera cam = renderMode == RenderMode.ScreenSpaceCamera ? worldCamera : null;
            if (cam != null && cam.orthographic)
            {
                float unit = cam.orthographicSize * 2f / Screen.height * s;
                rt.localScale = new Vector3(unit, unit, unit);
                rt.rotation = cam.transform.rotation;
                rt.position = cam.transform.position + cam.transform.forward * PlaneDistance;
            }
            else
            {
                rt.localScale = new Vector3(s, s, 1f);
                rt.rotation = Quaternion.identity;
                rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            }
        }

        private void Awake() => FitToScreen();
        private void OnEnable() => FitToScreen();
        private void Update() => FitToScreen();

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>()) c.FitToScreen();
        }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        // True when no enabled group above the transform fails the test.
        internal static bool Allows(Transform t, Func<CanvasGroup, bool> test)
        {
            for (; t != null; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !test(g)) return false;
            return true;
        }
    }

    public partial class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }
}
