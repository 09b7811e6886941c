// Stand-in for Unity's UnityEngine.Input and TouchScreenKeyboard (engine not rebuilt): there is no input
// device, so no key, button or touch is ever down and no soft keyboard is shown.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27,
        Space = 32,
        RightShift = 303,
        LeftShift = 304,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        public static int touchCount => 0;
        public static bool anyKeyDown => false;
        public static Vector3 mousePosition => Vector3.zero;
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static Touch GetTouch(int index) => default;
    }

    public static class TouchScreenKeyboard
    {
        public static bool visible => false;
        public static Rect area => new Rect(0f, 0f, 0f, 0f);
    }
}
