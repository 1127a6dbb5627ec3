using UnityEngine;

public class SingletonMonobehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T instance;

    public static T GetInstance()
    {
        return instance;
    }
    /// <summary>
    /// The last Awake to run replaces instance; GetInstance returns null before any Awake.
    /// </summary>
    protected virtual void Awake()
    {
        instance = this as T;
    }
}
