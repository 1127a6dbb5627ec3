/*
 * Finds a descendant Transform by name: a direct Find first, then depth-first through each child
 * in order, returning the first match or null.
 */
using UnityEngine;

/// <summary>
/// 查找子物体
/// </summary>
public class FindChildGameObject
{
    public static Transform FindChildRecursively(Transform parent, string name)
    {
        Transform child = parent.Find(name);

        if (child == null)
        {
            foreach (Transform t in parent)
            {
                child = FindChildRecursively(t, name);
                if (child != null)
                {
                    return child;
                }
            }
        }
        return child;
    }
}
