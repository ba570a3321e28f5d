// Stand-in for UnityEngine.UI's auto layout (HorizontalLayoutGroup, LayoutElement, ContentSizeFitter, LayoutRebuilder): a plain left-to-right flow.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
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
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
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

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);

        // Children first, so a group measures children whose own layout is already done.
        public static void ForceRebuildLayoutImmediate(RectTransform rect)
        {
            if (rect == null) return;
            foreach (Transform t in rect)
                if (t is RectTransform child && t.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(child);
            ContentSizeFitter fitter = rect.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
            {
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
