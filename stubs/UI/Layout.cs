// Stand-in for UnityEngine.UI's auto layout (Horizontal/VerticalLayoutGroup, LayoutElement, ContentSizeFitter, LayoutRebuilder): a plain flow from
// the top-left corner, rebuilt by the canvas pass after LateUpdate whenever a group's children or sizes changed, as Unity rebuilds dirty layouts.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        [SerializeField] protected bool m_IgnoreLayout;
        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] protected FitMode m_HorizontalFit;
        [SerializeField] protected FitMode m_VerticalFit;
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        private void OnEnable() => LayoutRebuilder.Track(this);
        private void OnDisable() => LayoutRebuilder.Untrack(this);
    }

    public abstract partial class LayoutGroup : UIBehaviour
    {
        protected List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                if (!(t is RectTransform rt) || !t.gameObject.activeInHierarchy) continue;
                LayoutElement le = t.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout) continue;
                list.Add(rt);
            }
            return list;
        }

        internal abstract Vector2 PreferredSize();
        internal abstract void Arrange();

        private void OnEnable() => LayoutRebuilder.Track(this);
        private void OnDisable() => LayoutRebuilder.Untrack(this);
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
    }

    // Children keep their sizes and sit side by side from the group's top-left corner, spacing apart.
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override Vector2 PreferredSize()
        {
            List<RectTransform> kids = Children();
            Vector2 total = new Vector2(kids.Count > 1 ? spacing * (kids.Count - 1) : 0f, 0f);
            foreach (RectTransform c in kids)
            {
                total.x += c.rect.width;
                total.y = Mathf.Max(total.y, c.rect.height);
            }
            return total;
        }

        /// <summary>
        /// No padding, child alignment, child size control or force expand here, all of which
        /// Unity's layout groups use to place and size children.
        /// </summary>
        internal override void Arrange()
        {
            float x = 0f;
            foreach (RectTransform c in Children())
            {
                Vector2 size = c.rect.size;
                c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
                c.sizeDelta = size;
                c.anchoredPosition = new Vector2(x + size.x * c.pivot.x, -size.y * (1f - c.pivot.y));
                x += size.x + spacing;
            }
        }
    }

    // Children keep their sizes and sit one under another from the group's top-left corner, spacing apart.
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override Vector2 PreferredSize()
        {
            List<RectTransform> kids = Children();
            Vector2 total = new Vector2(0f, kids.Count > 1 ? spacing * (kids.Count - 1) : 0f);
            foreach (RectTransform c in kids)
            {
                total.x = Mathf.Max(total.x, c.rect.width);
                total.y += c.rect.height;
            }
            return total;
        }

        internal override void Arrange()
        {
            float y = 0f;
            foreach (RectTransform c in Children())
            {
                Vector2 size = c.rect.size;
                c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
                c.sizeDelta = size;
                c.anchoredPosition = new Vector2(size.x * c.pivot.x, -y - size.y * (1f - c.pivot.y));
                y += size.y + spacing;
            }
        }
    }

    public static class LayoutRebuilder
    {
        // Rects holding an enabled layout group or fitter, with the state their layout was last built from.
        static readonly List<UIBehaviour> tracked = new List<UIBehaviour>();
        static readonly Dictionary<RectTransform, int> built = new Dictionary<RectTransform, int>(ReferenceEqualityComparer.Instance);

        internal static void Track(UIBehaviour b)
        {
            if (!tracked.Contains(b)) tracked.Add(b);
            if (b.transform is RectTransform rt) built.Remove(rt);
        }

        internal static void Untrack(UIBehaviour b)
        {
            tracked.Remove(b);
            if (b.transform is RectTransform rt) built.Remove(rt);
        }

        // The canvas pass (Canvas.willRenderCanvases): deepest rects first, each rebuilt when its children, their sizes or its own size changed.
        internal static void EngineStep()
        {
            var rects = new List<(int depth, RectTransform rect)>();
            foreach (UIBehaviour b in tracked.ToArray())
            {
                if (b == null || !b.isActiveAndEnabled || !(b.transform is RectTransform rt)) continue;
                if (rects.Exists(r => ReferenceEquals(r.rect, rt))) continue;
                int depth = 0;
                for (Transform p = rt.parent; p != null; p = p.parent) depth++;
                rects.Add((depth, rt));
            }
            rects.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach ((int _, RectTransform rect) in rects)
            {
                if (built.TryGetValue(rect, out int state) && state == State(rect)) continue;
                RebuildOne(rect);
                built[rect] = State(rect);
            }
        }

        static int State(RectTransform rect)
        {
            var h = new System.HashCode();
            h.Add(rect.rect.size);
            foreach (LayoutGroup g in rect.GetComponents<LayoutGroup>())
            {
                if (!g.enabled) continue;
                h.Add(g.GetType());
                if (g is HorizontalOrVerticalLayoutGroup hv) h.Add(hv.spacing);
                foreach (Transform t in rect)
                {
                    h.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(t));
                    h.Add(t.gameObject.activeInHierarchy);
                    if (t is RectTransform c) { h.Add(c.rect.size); h.Add(c.pivot); }
                    LayoutElement le = t.GetComponent<LayoutElement>();
                    h.Add(le != null && le.enabled && le.ignoreLayout);
                }
            }
            ContentSizeFitter fitter = rect.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled) { h.Add(fitter.horizontalFit); h.Add(fitter.verticalFit); h.Add(Preferred(rect)); }
            return h.ToHashCode();
        }

        /// <summary>
        /// Rebuilds at once here; Unity only marks the layout dirty and rebuilds it in the next
        /// canvas update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);

        // Children first, so a group measures children whose own layout is already done.
        public static void ForceRebuildLayoutImmediate(RectTransform rect)
        {
            if (rect == null) return;
            foreach (Transform t in rect)
                if (t is RectTransform child && t.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(child);
            RebuildOne(rect);
        }

        static void RebuildOne(RectTransform rect)
        {
            ContentSizeFitter fitter = rect.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
            {
                // MinSize fits to the preferred size here too, where Unity's ContentSizeFitter
                // fits to the minimum size.
                if (fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Preferred(rect).x);
                if (fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Preferred(rect).y);
            }
            foreach (LayoutGroup g in rect.GetComponents<LayoutGroup>())
                if (g.enabled) g.Arrange();
        }

        // The size a rect's content wants: its layout group's, else its text's, else its current size.
        private static Vector2 Preferred(RectTransform rect)
        {
            foreach (LayoutGroup g in rect.GetComponents<LayoutGroup>())
                if (g.enabled) return g.PreferredSize();
            TMPro.TMP_Text text = rect.GetComponent<TMPro.TMP_Text>();
            if (text != null && text.enabled) return text.GetPreferredValues();
            return rect.rect.size;
        }
    }
}
