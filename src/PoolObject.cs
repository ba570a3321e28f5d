/*
 * Keeps a list of GameObjects made from one prefab, or empty objects when none is set, and hands
 * out their components. An object counts as free whenever it is not active in the hierarchy. The
 * first getter builds the list if CreatePool was not called, and GetObjFromPool grows it when
 * every entry is busy. Callers activate an object to claim it and deactivate it to give it back,
 * singly or through the pool-wide deactivate methods. The growth path, ResizePool and DestroyPool
 * reset poolCount to match the list.
 */
using UnityEngine;
using System.Linq;
using DG.Tweening;
using System.Collections.Generic;

[System.Serializable]
public class PoolObject : MonoBehaviour {
    public GameObject prefab;
    [HideInInspector] public Component component;
    /// <summary>
    /// Number of objects CreatePool builds and the growth step of GetObjFromPool; it is rewritten
    /// to the list size after growth, resize or destroy.
    /// </summary>
    public int poolCount;
    protected List<GameObject> poolList;

    /// <summary>
    /// Starts a new list of poolCount objects each time it is called; ResizePool is the path that
    /// adjusts an existing list.
    /// </summary>
    public virtual void CreatePool(Transform parentT = null, bool handleTransform = false) {
        poolList = new List<GameObject>();
        for (int count = 0; count < poolCount; count++) {
            CreateObject(count, parentT, handleTransform);
        }
    }

    /// <summary>
    /// Reads by position without lazy creation, so the list must exist and index must lie in
    /// 0..Count-1; the entry may be active or inactive.
    /// </summary>
    public T GetObjFromPoolWithIndex<T>(int index) {
        return poolList[index].GetComponent<T>();
    }

    public virtual void CreateObject(int index, Transform parentT = null, bool handleTransform = false) {
        // The index only names an empty object, e.g. index 0 gives "Object 1".
        GameObject _f = prefab == null ? new GameObject($"Object {index + 1}") : Instantiate(prefab);
        if (parentT != null) {
            // Parenting comes before the resets, so the zeroed position and rotation are relative
            // to parentT; without a parent they are world values.
            _f.transform.SetParent(parentT);
        }
        _f.transform.localPosition = Vector3.zero;
        _f.transform.localRotation = Quaternion.Euler(0, 0, 0);
        // Scale is forced to one only on request; otherwise the scale that SetParent adjusted to
        // keep world size is kept.
        if (handleTransform == true) {
            _f.transform.localScale = Vector3.one;
        }
        // New objects start inactive, which marks them free for the getters.
        _f.SetActive(false);
        poolList.Add(_f);
    }

    public T GetObjFromPool<T>() {
        if(poolList == null) {
            // Builds poolCount entries under this object; a pool left at zero builds nothing here
            // and relies on the growth step below.
            CreatePool(transform, false);
        }
        for (int count = 0; count < poolList.Count; count++) {
            // Free means not active in the hierarchy, so if this object is inactive every child
            // counts as free. The component is returned still inactive; the caller activates it to
            // claim it.
            if (poolList[count] != null && !poolList[count].activeInHierarchy) {
                return poolList[count].GetComponent<T>();
            }
        }

        int _fOldCount = poolList.Count;
        // When every entry is busy the list grows by poolCount, at least one, so it doubles. For
        // example, 10 busy objects become 20, entries 10..19 are new and entry 10 is returned.
        int _fGrowth = Mathf.Max(1, poolCount);
        for (int count = 0; count < _fGrowth; count++) {
            CreateObject(_fOldCount + count, transform, false);
        }

        poolCount = poolList.Count;
        for (int count = _fOldCount; count < poolList.Count; count++) {
            if (poolList[count] != null && !poolList[count].activeInHierarchy) {
                return poolList[count].GetComponent<T>();
            }
        }

        return default(T);
    }

    /// <summary>
    /// Makes poolList.Count independent random draws, repeats allowed, and returns the first active
    /// entry hit. If no draw hits one, default is returned even when an active entry exists; an
    /// empty list returns default at once.
    /// </summary>
    public virtual T GetRandomizedActiveObjFromPool<T>() {
        if (poolList == null) {
            CreatePool(transform);
        }

        for (int count = 0; count < poolList.Count; count++) {
            int _r = Random.Range(0, poolList.Count);
            if (poolList[_r] != null && poolList[_r].activeInHierarchy) {
                return poolList[_r].GetComponent<T>();
            }
        }

        return default(T);
    }

    /// <summary>
    /// Entries stay in the list and become free for reuse.
    /// </summary>
    public void DeactivatePool() {
        if (poolList == null) return;

        for (int count = 0; count < poolList.Count; count++) {
            if (poolList[count] != null && poolList[count].activeInHierarchy) {
                poolList[count].SetActive(false);
            }
        }
    }

    protected void ResizePool(int targetCount, Transform parentT = null, bool handleTransform = false) {
        // Negative targets clamp to zero, and a missing parent falls back to this transform.
        targetCount = Mathf.Max(0, targetCount);
        if (parentT == null) {
            parentT = transform;
        }

        if (poolList == null) {
            poolCount = targetCount;
            CreatePool(parentT, handleTransform);
            return;
        }

        // Entries destroyed elsewhere are dropped first so they do not count toward the target.
        RemoveDestroyedPoolEntries();

        while (poolList.Count < targetCount) {
            CreateObject(poolList.Count, parentT, handleTransform);
        }

        // Shrinks from the end and skips active entries, so the list can stay above target. With
        // five entries, index 4 active and a target of 3, entries 3 and 2 are removed and
        // destroyed, leaving 0, 1 and the former 4.
        for (int count = poolList.Count - 1; count >= 0 && poolList.Count > targetCount; count--) {
            GameObject _oObject = poolList[count];
            if (_oObject != null && _oObject.activeInHierarchy) {
                continue;
            }

            poolList.RemoveAt(count);
            if (_oObject != null) {
                Destroy(_oObject);
            }
        }

        poolCount = poolList.Count;
    }

    private void RemoveDestroyedPoolEntries() {
        // Unity's null check also matches destroyed objects; walking backwards keeps RemoveAt from
        // shifting unvisited entries.
        for (int count = poolList.Count - 1; count >= 0; count--) {
            if (poolList[count] == null) {
                poolList.RemoveAt(count);
            }
        }
    }

    /// <summary>
    /// Visits active and inactive entries alike, skipping destroyed ones and those without a T.
    /// </summary>
    public void ForEachPooledObject<T>(System.Action<T> action) where T : Component {
        if (poolList == null || action == null) return;

        for (int count = 0; count < poolList.Count; count++) {
            if (poolList[count] == null) continue;

            T _tComponent = poolList[count].GetComponent<T>();
            if (_tComponent != null) {
                action.Invoke(_tComponent);
            }
        }
    }

    public void DeactivatePoolAndKillTweens() {
        if (poolList == null) return;

        for (int count = 0; count < poolList.Count; count++) {
            if (poolList[count] == null) continue;

            // DOKill stops DOTween tweens whose target is this transform before the object is
            // hidden; tweens on other targets keep running.
            poolList[count].transform.DOKill();
            poolList[count].SetActive(false);
        }
    }

    /// <summary>
    /// Unity defers Destroy to the end of the frame. With the list null and poolCount zero, the
    /// next GetObjFromPool builds an empty list and then grows it by one.
    /// </summary>
    public void DestroyPool() {
        if (poolList == null) return;

        for (int count = 0; count < poolList.Count; count++) {
            if (poolList[count] != null) {
                Destroy(poolList[count]);
            }
        }

        poolList.Clear();
        poolList = null;
        poolCount = 0;
    }

    /// <summary>
    /// Same search as GetObjFromPool without the growth step, so a fully busy pool returns default.
    /// </summary>
    public T GetObjFromPoolOnlyAvalilable<T>() {
        if (poolList == null) {
            CreatePool(transform);
        }

        for (int count = 0; count < poolList.Count; count++) {
            if (poolList[count] != null && !poolList[count].activeInHierarchy) {
                return poolList[count].GetComponent<T>();
            }
        }

        return default(T);
    }
}
