// Stand-in for the Unity engine's XR module (UnityEngine.XR): the device query. No headset is attached here, so
// it finds none.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16, TrackedDevice = 32,
        Controller = 64, TrackingReference = 128, Left = 256, Right = 512, Simulated6DOF = 1024
    }

    public struct InputDevice
    {
        public InputDevice(string name, InputDeviceCharacteristics characteristics) { this.name = name; this.characteristics = characteristics; }
        public string name { get; }
        public InputDeviceCharacteristics characteristics { get; }
        public bool isValid => name != null;
    }

    public static class InputDevices
    {
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics desired, List<InputDevice> inputDevices) => inputDevices.Clear();
    }
}
