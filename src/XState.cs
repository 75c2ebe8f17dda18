/*
 * Declares managed copies of XInput's native controller state structs so that XInputGetState can
 * fill them through interop. Sequential layout keeps the fields in the same order as the native
 * structs.
 */
using System;
using System.Runtime.InteropServices;

namespace Com.Torbevex.Styx
{
    /// <summary>
    /// XInput's XINPUT_STATE, as XInputGetState fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct XState
    {
        public uint PacketNumber;
        public XGamepad Gamepad;
    }

    /// <summary>
    /// XInput's XINPUT_GAMEPAD.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct XGamepad
    {
        /// <summary>
        /// These are bit flags, and several can be set at once. Only the bits defined in XButtons
        /// have names.
        /// </summary>
        public XButtons Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [Flags]
    enum XButtons : ushort
    {
        None = 0,
        A = 0x1000,
        B = 0x2000,
    }
}
