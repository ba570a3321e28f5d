/*
 * Serializable entry tying a viewer type to prefab, parent and instance.
 */
using UnityEngine;

[System.Serializable]
public class Viewer
{
    public RectTransform transform;
    public GameObject prefab;
    public ViewerType type;
    [HideInInspector] public Object item;
}
