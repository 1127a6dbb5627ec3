// Stand-in additions of the media/physics part to UnityEngine types declared elsewhere: the box of a
// Collider (the object's position and scale, axis-aligned) and EventSystem.IsPointerOverGameObject (a
// finger over an active UI graphic that takes raycasts).
using System.Linq;

namespace UnityEngine
{
    public partial class Collider
    {
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        public bool IsPointerOverGameObject(int pointerId) =>
            Input.touches.Where(t => t.fingerId == pointerId).Any(t => Object.FindObjectsOfType<UI.Graphic>()
                .Any(g => g.raycastTarget && g.rectTransform != null && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, t.position, null)));
    }
}
