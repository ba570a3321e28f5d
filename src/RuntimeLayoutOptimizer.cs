/*
 * Keeps a RectTransform's LayoutGroup and ContentSizeFitter components switched off except while a
 * rebuild is pending. RequestRebuild turns them on, marks the layout dirty and enables this
 * component; its LateUpdate one frame later forces an immediate rebuild, then switches off the
 * layout components and itself. GetOrAdd reuses or attaches the component and chooses whether
 * components on children are managed too.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class RuntimeLayoutOptimizer : MonoBehaviour
{
    private RectTransform target;
    private LayoutGroup[] layoutGroups;
    private ContentSizeFitter[] contentSizeFitters;
    private bool includeChildren;
    /// <summary>
    /// -1 means no rebuild is pending.
    /// </summary>
    private int rebuildFrame = -1;

    public static RuntimeLayoutOptimizer GetOrAdd(RectTransform target, bool includeChildren = false)
    {
        if (target == null)
        {
            return null;
        }

        RuntimeLayoutOptimizer optimizer = target.GetComponent<RuntimeLayoutOptimizer>();
        if (optimizer == null)
        {
            optimizer = target.gameObject.AddComponent<RuntimeLayoutOptimizer>();
        }

        // On an existing component this recaches only when includeChildren changes or the arrays
        // are missing.
        optimizer.Initialize(target, includeChildren);
        return optimizer;
    }

    public void RequestRebuild()
    {
        if (layoutGroups == null || contentSizeFitters == null)
        {
            CacheComponents();
        }

        SetLayoutComponentsEnabled(true);
        LayoutRebuilder.MarkLayoutForRebuild(target);
        // Example: a request in frame 50 sets 51, so frame 50's LateUpdate skips and frame 51's
        // rebuilds; further requests push the rebuild later.
        rebuildFrame = Time.frameCount + 1;
        enabled = true;
    }

    private void Awake()
    {
        target = transform as RectTransform;
        CacheComponents();
        // Disabled so LateUpdate does nothing until RequestRebuild switches it on.
        enabled = false;
    }

    private void LateUpdate()
    {
        if (rebuildFrame < 0 || Time.frameCount < rebuildFrame)
        {
            return;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(target);
        // Switched off right after the forced rebuild, so they do no layout work between requests.
        SetLayoutComponentsEnabled(false);
        rebuildFrame = -1;
        enabled = false;
    }

    private void Initialize(RectTransform layoutTarget, bool shouldIncludeChildren)
    {
        target = layoutTarget;
        if (includeChildren != shouldIncludeChildren || layoutGroups == null || contentSizeFitters == null)
        {
            includeChildren = shouldIncludeChildren;
            CacheComponents();
        }
    }

    private void CacheComponents()
    {
        if (target == null)
        {
            return;
        }

        layoutGroups = includeChildren
            ? target.GetComponentsInChildren<LayoutGroup>(true)
            : target.GetComponents<LayoutGroup>();
        contentSizeFitters = includeChildren
            ? target.GetComponentsInChildren<ContentSizeFitter>(true)
            : target.GetComponents<ContentSizeFitter>();
    }

    private void SetLayoutComponentsEnabled(bool value)
    {
        for (int i = 0; i < layoutGroups.Length; i++)
        {
            // Entries destroyed since caching compare equal to null and are skipped.
            if (layoutGroups[i] != null)
            {
                layoutGroups[i].enabled = value;
            }
        }

        for (int i = 0; i < contentSizeFitters.Length; i++)
        {
            if (contentSizeFitters[i] != null)
            {
                contentSizeFitters[i].enabled = value;
            }
        }
    }
}
