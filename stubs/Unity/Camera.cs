// Stand-in for UnityEngine's Camera (main, targetTexture, ScreenPointToRay), Screen (the size of this
// headless player's window, settable) and RectTransformUtility (screen points in UI rects).
using System.Linq;

namespace UnityEngine
{
    public sealed partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public partial class Camera : Behaviour
    {
        // The enabled camera of an active object tagged "MainCamera".
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));

        public RenderTexture targetTexture { get; set; }

        // The view is orthographic and 10 units high (Unity's default orthographicSize 5): a screen
        // point starts a ray that far across the camera's plane and goes straight along its forward.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            int w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            float unit = 10f / h;
            Vector3 origin = transform.position + transform.right * ((pos.x - w / 2f) * unit) + transform.up * ((pos.y - h / 2f) * unit);
            return new Ray(origin, transform.forward);
        }
    }

    public static partial class RectTransformUtility
    {
        // An overlay canvas: the rect sits at anchoredPosition in screen pixels, sized by sizeDelta
        // around its pivot; the camera is not needed.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.rect.Contains(screenPoint - rect.anchoredPosition);
    }
}
