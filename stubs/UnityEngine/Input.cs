// Stand-in for the Unity engine's legacy Input manager (UnityEngine.Input), read from the Input System stand-in's
// keyboard and mouse: keys held, pressed and released this frame, the movement axes and the mouse scroll wheel.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Minus = 45, Plus = 43, Equals = 61, B = 98, F = 102, H = 104, T = 116, V = 118, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightCommand = 309, LeftCommand = 310
    }

    public static class Input
    {
        private static Key ToKey(KeyCode key) => key switch
        {
            KeyCode.Minus => Key.Minus,
            KeyCode.Plus or KeyCode.Equals => Key.Equals,
            KeyCode.KeypadMinus => Key.NumpadMinus,
            KeyCode.KeypadPlus => Key.NumpadPlus,
            KeyCode.Return => Key.Enter,
            KeyCode.KeypadEnter => Key.NumpadEnter,
            KeyCode.V => Key.V,
            KeyCode.B => Key.B,
            KeyCode.F => Key.F,
            KeyCode.H => Key.H,
            KeyCode.T => Key.T,
            KeyCode.LeftShift => Key.LeftShift,
            KeyCode.RightShift => Key.RightShift,
            KeyCode.LeftControl => Key.LeftCtrl,
            KeyCode.RightControl => Key.RightCtrl,
            KeyCode.LeftCommand => Key.LeftMeta,
            KeyCode.RightCommand => Key.RightMeta,
            _ => Key.None,
        };

        public static bool GetKeyUp(KeyCode key) => ToKey(key) != Key.None && Keyboard.current[ToKey(key)].wasReleasedThisFrame;
        public static bool GetKeyDown(KeyCode key) => ToKey(key) != Key.None && Keyboard.current[ToKey(key)].wasPressedThisFrame;
        public static bool GetKey(KeyCode key) => ToKey(key) != Key.None && Keyboard.current[ToKey(key)].isPressed;

        /// <summary>A key by its legacy name ("left shift", "a").</summary>
        public static bool GetKey(string name) => Keyboard.current.FindKey(name.Replace(" ", ""))?.isPressed ?? false;

        public static bool anyKey => Keyboard.current.anyKey.isPressed || Mouse.current.leftButton.isPressed || Mouse.current.rightButton.isPressed || Mouse.current.middleButton.isPressed;

        /// <summary>The wheel movement of this frame in notches (120 a notch).</summary>
        public static Vector2 mouseScrollDelta => Mouse.current.scroll.ChangedFrame == Time.frameCount ? Mouse.current.scroll.value / 120f : Vector2.zero;

        /// <summary>"Mouse ScrollWheel": the wheel movement of this frame (0.1 a notch of 120); "Horizontal"/"Vertical":
        /// the arrow or WASD keys held (-1, 0 or 1, unsmoothed); other axes read 0.</summary>
        public static float GetAxis(string axisName)
        {
            var scroll = Mouse.current.scroll;
            float Held(string plus, string plusArrow, string minus, string minusArrow)
                => (GetKey(plus) || GetKey(plusArrow) ? 1f : 0f) - (GetKey(minus) || GetKey(minusArrow) ? 1f : 0f);
            return axisName switch
            {
                "Mouse ScrollWheel" => scroll.ChangedFrame == Time.frameCount ? scroll.value.y / 1200f : 0f,
                "Horizontal" => Held("d", "rightArrow", "a", "leftArrow"),
                "Vertical" => Held("w", "upArrow", "s", "downArrow"),
                _ => 0f,
            };
        }
    }
}
