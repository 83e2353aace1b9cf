// Stand-in for HidVidFilter_dll's raw keyboard input (the barcode scanner's keystrokes, told apart
// by the device name). It reads no hardware: nothing is captured, so KeyPressed never fires.
using System;

namespace HidVidFilter_dll
{
    public class RawInput
    {
        private readonly IntPtr _windowHandle;

        /// <param name="windowHandle">The window whose messages would carry the raw input.</param>
        public RawInput(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
        }

        /// <summary>When true, keys would be captured only while the window is the top-most one.</summary>
        public bool CaptureOnlyIfTopMostWindow { get; set; } = true;

        /// <summary>Raised per key press of a keyboard device; never raised by this stand-in.</summary>
        public event EventHandler<InputEventArg> KeyPressed;

        /// <summary>Would start filtering the window's raw input messages; there are none here.</summary>
        public void AddMessageFilter() { }
    }

    public class InputEventArg : EventArgs
    {
        public InputEventArg(KeyPressEvent keyPressEvent)
        {
            KeyPressEvent = keyPressEvent;
        }

        public KeyPressEvent KeyPressEvent { get; }
    }

    public class KeyPressEvent
    {
        /// <summary>The device path of the keyboard, holding its vendor ID (e.g. "VID_05E0").</summary>
        public string DeviceName { get; set; }

        /// <summary>"MAKE" for key down, "BREAK" for key up.</summary>
        public string KeyPressState { get; set; }

        public int VKey { get; set; }

        public char Character { get; set; }
    }

    public static class RawKeyboard
    {
        public enum VirtualKeys
        {
            VK_RETURN = 0x0D,
        }
    }
}
