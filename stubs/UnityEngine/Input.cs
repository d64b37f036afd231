// Stand-in for UnityEngine.Input: key and mouse-button state, fed by the start (StandIn.Engine.SetKey).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_NextDown = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }

        public static Vector2 mouseScrollDelta { get; internal set; }

        public static int touchCount => 0;

        public static bool backButtonLeavesApp { get; set; }

        public static Touch GetTouch(int index) => throw new System.ArgumentException("Index out of bounds.");

        // A key pressed between frames shows as down during the next frame.
        internal static void SetKey(KeyCode key, bool down)
        {
            if (!down) s_Held.Remove(key);
            else if (s_Held.Add(key)) s_NextDown.Add(key);
        }

        // Called at the start of each frame by the frame loop.
        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Down.UnionWith(s_NextDown);
            s_NextDown.Clear();
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool anyKey => s_Held.Count > 0;

        public static bool anyKeyDown => s_Down.Count > 0;

        // The default buttons of the input settings.
        static KeyCode[] ButtonKeys(string buttonName) => buttonName switch
        {
            "Submit" => new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space },
            "Cancel" => new[] { KeyCode.Escape },
            "Jump" => new[] { KeyCode.Space },
            "Fire1" => new[] { KeyCode.LeftControl, KeyCode.Mouse0 },
            "Fire2" => new[] { KeyCode.LeftAlt, KeyCode.Mouse1 },
            "Fire3" => new[] { KeyCode.LeftShift, KeyCode.Mouse2 },
            _ => throw new System.ArgumentException("Input Button " + buttonName + " is not setup.")
        };

        public static bool GetButtonDown(string buttonName) => System.Array.Exists(ButtonKeys(buttonName), GetKeyDown);

        // Everything reads as released until keys are pressed again.
        public static void ResetInputAxes()
        {
            s_Held.Clear();
            s_Down.Clear();
        }
    }
}
