// Stand-in for Unity's UnityEngine.Input, KeyCode and Touch: keys and taps given by UnityHost.PressKey / Tap for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        Escape = 27,
        A = 97, R = 114, T = 116
    }

    public struct Touch
    {
        public Vector2 position { get; internal set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_PendingKeys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_KeysDown = new HashSet<KeyCode>();
        static Vector2? s_PendingTap;
        static bool s_MouseDown;
        static Vector3 s_MousePosition;
        static Touch[] s_Touches = new Touch[0];

        public static bool GetKeyDown(KeyCode key) => s_KeysDown.Contains(key);

        // Key names as Unity has them for these keys: "a", "p", "r", "t", "escape".
        public static bool GetKeyDown(string name)
        {
            foreach (KeyCode k in s_KeysDown)
                if (k.ToString().ToLowerInvariant() == name) return true;
            return false;
        }

        public static bool GetMouseButtonDown(int button) => button == 0 && s_MouseDown;

        // A tap holds button 0 during its frame.
        public static bool GetMouseButton(int button) => button == 0 && s_MouseDown;

        // No wheel in the stand-in.
        public static Vector2 mouseScrollDelta => Vector2.zero;

        public static int touchCount => s_Touches.Length;

        public static Vector3 mousePosition => s_MousePosition;

        public static Touch GetTouch(int index) => s_Touches[index];

        internal static void PressKey(KeyCode key) => s_PendingKeys.Add(key);

        internal static void Tap(Vector2 position) => s_PendingTap = position;

        // Start of a frame: the pending keys and tap become this frame's input.
        internal static void BeginFrame()
        {
            s_KeysDown.Clear();
            s_KeysDown.UnionWith(s_PendingKeys);
            s_PendingKeys.Clear();
            if (s_PendingTap.HasValue)
            {
                s_MouseDown = true;
                s_MousePosition = new Vector3(s_PendingTap.Value.x, s_PendingTap.Value.y, 0f);
                s_Touches = new[] { new Touch { position = s_PendingTap.Value } };
                s_PendingTap = null;
            }
        }

        internal static void EndFrame()
        {
            s_KeysDown.Clear();
            s_MouseDown = false;
            s_Touches = new Touch[0];
        }

        internal static void Reset()
        {
            EndFrame();
            s_PendingKeys.Clear();
            s_PendingTap = null;
            s_MousePosition = Vector3.zero;
        }
    }
}
