/*
 * Handles a single touch to long-press highlight one of a set of UI images and to tap 3D objects.
 * On touch down it finds the first listed image under the finger; holding still on it for
 * longPressDuration makes it the only highlighted image, and sliding off the image cancels the
 * press. Lifting the finger anywhere other than the highlighted image clears all highlights.
 * Lifting also raycasts from the main camera and turns a hit object with one specific tag 15
 * degrees about Y.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class iOSInputTest : MonoBehaviour
{   
    /// <summary>
    /// 长按时间
    /// </summary>
    public float longPressDuration = 0.01f;

    /// <summary>
    /// 触发高亮的颜色
    /// </summary>
    public Color activeColor = Color.blue;

    /// <summary>
    /// 原始图片颜色
    /// </summary>
    public Color originalColor = Color.white;

    /// <summary>
    /// 当前点击的Image
    /// </summary>
    public Image currentTarget;

    /// <summary>
    /// 当前被激活的Image
    /// </summary>
    public Image activeImage;

    /// <summary>
    /// Images hit-tested in list order, with the first match winning; all of them are recoloured on
    /// activate and reset.
    /// </summary>
    public List<Image> longPressImages;

    /// <summary>
    /// True between touch down and a long press, a slide-off or a release; it keeps a long press
    /// from firing twice.
    /// </summary>
    public bool isPressing;
    public float touchStartTime;


    public Image image;
    public Slider slider;
    public GameObject cube;
    public Camera mainCamera;

    private void Update()
    {
        // Only the first touch is read; other fingers are ignored.
        if (Input.touchCount > 0)
        {
            Touch touch = Input.touches[0];
            Vector2 touchPos = touch.position;

            switch (touch.phase)
            {
                case TouchPhase.Began:
                    // 检查是否点击在 UI Image 上
                    currentTarget = GetImageUnderTouch(touchPos);
                    // Start of the press, compared against longPressDuration in the Stationary
                    // case.
                    touchStartTime = Time.time;
                    isPressing = true;

                    // 如果点了别的 Image，先重置
                    if (currentTarget == null && activeImage != null)
                    {
                        // Touching empty space clears an existing highlight; touching another
                        // image leaves it until a long press replaces it.
                        ResetAllImages();
                    }
                    break;
                    


                case TouchPhase.Moved:
                    // 滑出点击目标区域则取消
                    if (currentTarget != null && !IsTouchInside(currentTarget.rectTransform, touchPos))
                    {
                        isPressing = false;
                        currentTarget = null;
                        Debug.Log("Move");
                    }
                    break;


                case TouchPhase.Stationary:
                    // Pressing the image that is already active does nothing.
                    if (isPressing && currentTarget != null && currentTarget != activeImage)
                    {
                        // With the default 0.01 s almost any still frame after touch down passes,
                        // e.g. 0.02 s of holding activates the image.
                        if (Time.time - touchStartTime >= longPressDuration)
                        {
                            ActivateOnly(currentTarget);
                            // Clearing the flag makes the activation fire once per touch.
                            isPressing = false;
                        }
                    }
                    break;

                case TouchPhase.Ended:
                    // The tap raycast uses Camera.main, not the mainCamera field.
                    OnObjectTap(touch); // 添加点击事件处理
                    // After the tap, the release handling is shared with a cancelled touch.
                    goto case TouchPhase.Canceled; // a lift releases like a cancel

                case TouchPhase.Canceled:
                    isPressing = false;

                    // 如果松开时手指不在当前高亮按钮上，就取消高亮
                    var releaseTarget = GetImageUnderTouch(touchPos);
                    // Lifting on the highlighted image keeps it lit, e.g. long-press A and release
                    // on A keeps A blue, while releasing on B or empty space resets all images.
                    if (releaseTarget != activeImage)
                    {
                        ResetAllImages();
                    }

                    currentTarget = null;
                    break;
            }
        }
    }
                    
    /// <summary>
    /// 点击物体是的响应事件
    /// </summary>
    /// <param name="touch"></param>
    private void OnObjectTap(Touch touch)
    {
        Ray ray = Camera.main.ScreenPointToRay(touch.position);
        RaycastHit hit;

        if (Physics.Raycast(ray, out hit))
            {
                if (hit.collider.CompareTag("RoomArtworkItemMagnifyingButton"))
                    {
                        hit.transform.Rotate(0, 15, 0);
                    }
            }
    }


    /// <summary>
    /// 激活按钮高亮
    /// </summary>
    /// <param name="target"></param>
    private void ActivateOnly(Image target)
    {
  

        // Recolours every listed image so exactly one, the target, shows activeColor.
        foreach (var img in longPressImages)
        {
            img.color = (img == target) ? activeColor : originalColor;
        }

        activeImage = target;
        Debug.Log("变色");
    }

    private void ResetAllImages()
    {
        foreach (var img in longPressImages)
        {
            img.color = originalColor;
        }

        activeImage = null;
        Debug.Log("重置");
    }

    /// <summary>
    /// Returns the first image in list order that contains the point, so overlapping images are
    /// resolved by list order.
    /// </summary>
    private Image GetImageUnderTouch(Vector2 screenPos)
    {
        foreach (var img in longPressImages)
        {
            if (IsTouchInside(img.rectTransform, screenPos))
            {
                return img;
            }
        }
        return null;
    }

    private bool IsTouchInside(RectTransform rt, Vector2 screenPos)
    {
        // The null camera argument treats the point as belonging to a screen-space overlay canvas.
        return RectTransformUtility.RectangleContainsScreenPoint(rt, screenPos, null);
    }
}
