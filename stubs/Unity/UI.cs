// Stand-in for UnityEngine.UI, UnityEngine.EventSystems and UnityEngine.Events: UI components that keep
// their values and raise their events; a Text whose text changes shows a line on the headless screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed partial class Canvas : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();

        // For Instantiate: a copy whose listeners on objects of the copied tree call the copies.
        internal UnityEventBase CopyFor(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            FieldInfo field = typeof(UnityEventBase).GetField(nameof(listeners), BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(copy, listeners.Select(d => d.Target is Object o && map.TryGetValue(o, out Object c)
                ? Delegate.CreateDelegate(d.GetType(), c, d.Method) : d).ToList());
            return copy;
        }
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        protected virtual void OnEnable() { current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }

        // Moves the selection: OnDeselect to the old object's handlers, OnSelect to the new one's.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (selected == currentSelectedGameObject) return;
            // Only EventTrigger components hear of the change here; Unity sends OnDeselect and
            // OnSelect to every component that implements IDeselectHandler or ISelectHandler.
            if (currentSelectedGameObject != null)
                foreach (var h in currentSelectedGameObject.GetComponents<EventTrigger>()) h.OnDeselect(pointer);
            currentSelectedGameObject = selected;
            if (selected != null)
                foreach (var h in selected.GetComponents<EventTrigger>()) h.OnSelect(pointer);
        }
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public partial class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6,
        Scroll = 7, UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12,
        BeginDrag = 13, EndDrag = 14, Submit = 15, Cancel = 16
    }

    // The engine calls these event methods; the game's subclass overrides them all (the EventSystem here
    // calls OnSelect and OnDeselect).
    public partial class EventTrigger : MonoBehaviour
    {
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerClick(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnDrop(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
        public virtual void OnMove(AxisEventData eventData) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnSubmit(BaseEventData eventData) { }
        public virtual void OnCancel(BaseEventData eventData) { }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Text : Graphic
    {
        string value = "";
        public int fontSize { get; set; } = 14;
        public string text
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                if (!gameObject.isAsset) Player.Show(gameObject.name + ": " + value);
            }
        }
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class Toggle : Selectable { }

    public partial class Slider : Selectable
    {
        /// <summary>
        /// Stores any value as given; Unity's Slider clamps it to minValue..maxValue and raises
        /// onValueChanged when it changes.
        /// </summary>
        public float value { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Dropdown : Selectable
    {
        public partial class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        public partial class DropdownEvent : UnityEvent<int> { }

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        int selected;
        public int value
        {
            get => selected;
            set
            {
                value = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (selected == value) return;
                selected = value;
                onValueChanged.Invoke(value);
            }
        }
        public void ClearOptions() { options.Clear(); selected = 0; }
        public void AddOptions(List<OptionData> list) => options.AddRange(list);
    }

    public partial class InputField : Selectable
    {
        public Graphic placeholder { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour { }
}

namespace UnityEngine.Pool
{
    // A real pool: Get reuses a released item or creates one; Release keeps up to maxSize items.
    public partial class ObjectPool<T> where T : class
    {
        readonly Stack<T> items;
        readonly Func<T> create;
        readonly Action<T> onGet, onRelease, onDestroy;
        readonly bool collectionCheck;
        readonly int maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            items = new Stack<T>(defaultCapacity);
            create = createFunc;
            onGet = actionOnGet;
            onRelease = actionOnRelease;
            onDestroy = actionOnDestroy;
            this.collectionCheck = collectionCheck;
            this.maxSize = maxSize;
        }

        public T Get()
        {
            T item;
            if (items.Count == 0) item = create();
            else item = items.Pop();
            onGet?.Invoke(item);
            return item;
        }

        public void Release(T element)
        {
            if (collectionCheck && items.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            onRelease?.Invoke(element);
            if (items.Count < maxSize) items.Push(element);
            else onDestroy?.Invoke(element);
        }
    }
}
