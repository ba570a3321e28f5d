// Stand-in for UnityEngine.Input and KeyCode: a device whose state the host sets; a press lasts one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<int> buttonsHeld = new(), buttonsDown = new(), buttonsUp = new();
        static readonly HashSet<KeyCode> keysHeld = new(), keysDown = new(), keysUp = new();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetMouseButton(int button) => buttonsHeld.Contains(button);
        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetScroll(Vector2 delta) => mouseScrollDelta = delta;

        public static void PressMouseButton(int button)
        {
            buttonsDown.Add(button);
            buttonsHeld.Add(button);
        }

        public static void PressKey(KeyCode key)
        {
            keysDown.Add(key);
            keysHeld.Add(key);
        }

        /// <summary>
        /// Every held button and key is released here, so GetMouseButton is true only in its press
        /// frame and GetMouseButtonUp in the frame after. Unity keeps them held until the device
        /// lets go.
        /// </summary>
        public static void EndFrame()
        {
            buttonsUp.Clear();
            buttonsUp.UnionWith(buttonsHeld);
            buttonsHeld.Clear();
            buttonsDown.Clear();
            keysUp.Clear();
            keysUp.UnionWith(keysHeld);
            keysHeld.Clear();
            keysDown.Clear();
            mouseScrollDelta = new Vector2(0f, 0f);
        }

        public static void Reset()
        {
            EndFrame();
            EndFrame();
            mousePosition = new Vector3(0f, 0f, 0f);
        }
    }
}
