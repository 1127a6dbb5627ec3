/*
 * Tells a tap from a long press for one tracked finger on 3D objects, skipping touches over UI. A
 * long press fires once when the finger is held past longPressDuration and a ray from mainCamera
 * hits raycastLayer within 100 units. On release after a long press, the release event fires only
 * if the collider stored at that moment is tagged "CanTrigger"; a release without a long press
 * raycasts again and fires a tap. The last hit stays readable through the static Instance.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class iOSRaycastHelper_1 : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the last instance to wake is the one used.
    /// </summary>
    public static iOSRaycastHelper_1 Instance { get; private set; }

    [Header("Raycast 设置")]
    public Camera mainCamera; // 主相机
    public LayerMask raycastLayer; // 射线检测层级

    [Header("长按设置")]
    public float longPressDuration = 0.5f; // 长按持续时间（秒）

    // 内部状态记录
    private int? fingerId; // 当前按压的手指ID
    private float pressStartTime; // 按压开始时间
    /// <summary>
    /// Shared by the long-press and tap raycasts, and kept after release so GetLastHitTag can still
    /// read it.
    /// </summary>
    private RaycastHit hitInfo; // 当前射线命中信息
    private bool isLongPressTriggered; // 是否已触发长按事件

    void Awake()
    {
        Instance = this;
    }

    void Update()
    {
        // 没有触点时直接返回，避免无效处理
        if (Input.touchCount == 0)
        {
            return;
        }

        //当检测到屏幕接触时
        for (int i = 0; i < Input.touchCount; i++)
        {
            // Each touch is checked, but only the one matching fingerId drives the press logic
            // below.
            Touch touch = Input.GetTouch(i);

            // 如果 Unity 没检测到 UI 上点击，再处理 Raycast
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(touch.fingerId))
            {
                // A touch over UI is skipped in every phase, so its release is not handled here
                // either.
                continue;
            }

            switch (touch.phase)
            {
                case TouchPhase.Began: // 手指刚按下时触发
                    // Any new finger takes over tracking and restarts the timer.
                    fingerId = touch.fingerId;
                    pressStartTime = Time.time;
                    isLongPressTriggered = false;
                    break;

                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    // Moving counts the same as holding still, so dragging does not cancel a long
                    // press.
                    if (fingerId == touch.fingerId && !isLongPressTriggered)
                    {
                        // 如果长时间按压则调用长按事件
                        if (Time.time - pressStartTime > longPressDuration)
                        {
                            // The long press fires only on a hit; after a miss it is retried each
                            // frame while the finger stays down, e.g. with 0.5 s it can fire at
                            // 0.8 s once the finger slides onto an object.
                            if (Physics.Raycast(mainCamera.ScreenPointToRay(touch.position), out hitInfo, 100f, raycastLayer))
                            {
                                isLongPressTriggered = true;
                                OnLongPress(hitInfo);
                            }
                        }
                    }
                    break;

                case TouchPhase.Ended:  // 手指抬起时触发
                case TouchPhase.Canceled: // 因其他原因中断时触发
                    if (fingerId == touch.fingerId)
                    {
                        if (isLongPressTriggered)
                        {
                            // The tag check uses the collider hit when the long press fired, not
                            // the one under the finger at release.
                            if (CanTriggerReleaseEffect(hitInfo))
                            {
                                OnReleaseAfterLongPress(hitInfo); // 长按后的释放事件
                            }
                        }
                        else
                        {
                            if (Physics.Raycast(mainCamera.ScreenPointToRay(touch.position), out hitInfo, 100f, raycastLayer))
                            {
                                OnTap(hitInfo); // 短按事件
                            }
                        }

                        // Clearing the id ends tracking until the next Began.
                        fingerId = null;
                        isLongPressTriggered = false;
                    }
                    break;
            }
        }
    }

    private void OnTap(RaycastHit hit)
    {
        Debug.Log($"[Tap] Hit: {hit.collider.name}, Tag: {hit.collider.tag}");
        // 在这里记录命中的标签或物体名
    }

    private void OnLongPress(RaycastHit hit)
    {
        Debug.Log($"[LongPress] Hit: {hit.collider.name}, Tag: {hit.collider.tag}");
        // 在这里记录长按命中的标签或物体名
    }

    private void OnReleaseAfterLongPress(RaycastHit hit)
    {
        Debug.Log($"[ReleaseAfterLongPress] Hit: {hit.collider.name}, Tag: {hit.collider.tag}");
    }

    /// <summary>
    ///  添加释放限制条件
    /// </summary>
    private bool CanTriggerReleaseEffect(RaycastHit hit)
    {
        // 示例：确保松手的对象是特定tag
        return hit.collider.CompareTag("CanTrigger");
    }

    /// <summary>
    /// Returns an empty string when there is no instance or no hit has been recorded yet.
    /// </summary>
    public static string GetLastHitTag()
    {
        return Instance?.hitInfo.collider != null ? Instance.hitInfo.collider.tag : "";
    }

}
