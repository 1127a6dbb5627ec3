/*
 * Records what the first touch hits in 3D when it begins and exposes it to other code through a
 * static instance. Touches over UI skip the whole frame. On touch down it raycasts from
 * Camera.main and caches the hit's tag, name and point, or null on a miss. While the finger is
 * held it sets hasTriggeredLongPress once longPressThreshold has passed.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class iOSRaycastHelper_2 : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake; the last instance to wake replaces any earlier one.
    /// </summary>
    public static iOSRaycastHelper_2 Instance;

    /// <summary>
    /// Copies the tag, name and point out of the RaycastHit so callers read plain values.
    /// </summary>
    [System.Serializable]
    public class RaycastResultData
    {
        public string tag;
        public string name;
        public Vector3 worldPoint;
    }

    public float longPressThreshold = 0.5f; // 长按触发时间
    private float touchStartTime;
    private bool isPressing;
    private bool hasTriggeredLongPress;

    /// <summary>
    /// Kept after the touch ends, until the next Began replaces it or sets it to null.
    /// </summary>
    public RaycastResultData currentHit = null; // 缓存的命中数据

    void Awake()
    {
        Instance = this;
    }

    void Update()
    {
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);

            // ✅ 检查是否点击了 UI，如果是则不执行 raycast
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(touch.fingerId))
            {
                // Returning skips this whole frame's phase handling for that touch.
                return;
            }

            Ray ray = Camera.main.ScreenPointToRay(touch.position);

            switch (touch.phase)
            {
                case TouchPhase.Began:
                    touchStartTime = Time.time;
                    isPressing = true;
                    hasTriggeredLongPress = false;

                    // No distance or layer mask is given, so the first collider on any layer along
                    // the ray counts.
                    if (Physics.Raycast(ray, out RaycastHit hit))
                    {
                        currentHit = new RaycastResultData
                        {
                            tag = hit.collider.tag,
                            name = hit.collider.name,
                            worldPoint = hit.point
                        };
                    }
                    else
                    {
                        currentHit = null;
                    }
                    break;

                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    if (isPressing && !hasTriggeredLongPress)
                    {
                        // Set once the threshold has passed, e.g. with 0.5 a touch held for 0.6 s
                        // while moving or still sets the flag.
                        if (Time.time - touchStartTime > longPressThreshold)
                        {
                            hasTriggeredLongPress = true;
                        }
                    }
                    break;

                case TouchPhase.Ended:
                    isPressing = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the cached hit from the most recent touch down; false only when that touch hit
    /// nothing or none has occurred yet.
    /// </summary>
    public bool TryGetRaycastHit(out RaycastResultData hitData)
    {
        hitData = currentHit;
        return currentHit != null;
    }
}
