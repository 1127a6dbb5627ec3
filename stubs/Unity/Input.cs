// Stand-in for UnityEngine's input: Input (touches and keys), Touch, TouchPhase, KeyCode and the Cursor
// type the game names. A headless player has no device, so the example or a test plays it through
// Input.SetTouches and Input.SetKeysDown; what they set holds for every frame until set again.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public enum KeyCode { Tab = 9 }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static partial class Input
    {
        static Touch[] current = new Touch[0];
        static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static int touchCount => current.Length;
        public static Touch[] touches => (Touch[])current.Clone();
        public static Touch GetTouch(int index) => current[index];
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        // Stand-in only: the fingers on the screen, and the keys pressed down, from now on.
        public static void SetTouches(params Touch[] touches) => current = (Touch[])touches.Clone();
        public static void SetKeysDown(params KeyCode[] keys) => keysDown = new HashSet<KeyCode>(keys);
    }

    public partial class Cursor { }
}
