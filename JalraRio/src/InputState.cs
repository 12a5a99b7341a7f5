/*
 * Holds one snapshot of mouse, keyboard and gamepad input in public fields shared by whatever code
 * reads or writes it. IsEmpty tells whether any button, key or gamepad is currently active.
 */
using System.Collections.Generic;

namespace JalraRio
{
    /// <summary>
    /// Shared input snapshot (mouse, keyboard and gamepad state).
    /// </summary>
    public class InputState
    {
        public double mouseX, mouseY;
        public bool mouseLeft, mouseRight, mouseSide;

        // 鼠标滚轮增量。
        public int mouseWheelDelta;

        public bool gamepadOn;
        public ushort gamepadButtons;
        public double stickLX, stickLY, stickRX, stickRY;
        public double triggerL, triggerR;

        /// <summary>
        /// A set, so a key reported down repeatedly is counted once.
        /// </summary>
        public HashSet<ushort> keysDown = new HashSet<ushort>();

        /// <summary>
        /// Mouse position, wheel delta, stick and trigger values are not checked, and gamepadOn
        /// alone makes the snapshot non-empty.
        /// </summary>
        public bool IsEmpty()
        {
            return keysDown.Count == 0 && !mouseLeft && !mouseRight && !mouseSide && !gamepadOn;
        }
    }
}
