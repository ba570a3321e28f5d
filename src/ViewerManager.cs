/*
 * Registers each Inspector-listed viewer into Viewers during Awake; later duplicates replace
 * earlier.
 */
using System.Collections.Generic;
using UnityEngine;

public class ViewerManager : MonoBehaviour
{
    public List<Viewer> viewerList;

    private void Awake()
    {
        foreach (Viewer viewer in viewerList)
            Viewers.Add(viewer);
    }

}
