// Stand-in for the Unity engine's legacy Input manager (UnityEngine.Input), read from the Input System stand-in's
// keyboard and mouse: key releases this frame and the mouse scroll wheel axis.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Minus = 45, Plus = 43, Equals = 61, KeypadMinus = 269, KeypadPlus = 270 }

    public static class Input
    {
        private static Key ToKey(KeyCode key) => key switch
        {
            KeyCode.Minus => Key.Minus,
            KeyCode.Plus or KeyCode.Equals => Key.Equals,
            KeyCode.KeypadMinus => Key.NumpadMinus,
            KeyCode.KeypadPlus => Key.NumpadPlus,
            _ => Key.None,
        };

        public static bool GetKeyUp(KeyCode key) => ToKey(key) != Key.None && Keyboard.current[ToKey(key)].wasReleasedThisFrame;
        public static bool GetKeyDown(KeyCode key) => ToKey(key) != Key.None && Keyboard.current[ToKey(key)].wasPressedThisFrame;
        public static bool GetKey(KeyCode key) => ToKey(key) != Key.None && Keyboard.current[ToKey(key)].isPressed;

        /// <summary>"Mouse ScrollWheel": the wheel movement of this frame (0.1 a notch of 120); other axes read 0.</summary>
        public static float GetAxis(string axisName)
        {
            var scroll = Mouse.current.scroll;
            return axisName == "Mouse ScrollWheel" && scroll.ChangedFrame == Time.frameCount ? scroll.value.y / 1200f : 0f;
        }
    }
}
