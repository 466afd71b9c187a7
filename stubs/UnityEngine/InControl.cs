// Stand-in for InControl, the game's controller library: devices with controls, and the game's
// action sets whose actions read bound keys, a device control, or a value the host sets.
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
    public enum InputControlType
    {
        None, LeftStickX, LeftStickY, RightStickX, RightStickY, Action1, Action2, Action3, Action4,
        LeftBumper, RightBumper, LeftTrigger, RightTrigger, DPadUp, DPadDown, DPadLeft, DPadRight, Start, Back,
    }

    public class OneAxisInputControl
    {
        private float value_;
        private int pressedFrame = -1;

        public float Value { get { return ReadValue(); } }
        public bool IsPressed { get { return Mathf.Abs(ReadValue()) > 0.5f; } }
        public bool WasPressed { get { return ReadPressed(); } }

        protected virtual float ReadValue() { return value_; }
        protected virtual bool ReadPressed() { return pressedFrame == Time.frameCount && IsPressed; }

        /// <summary>Host side, between frames: moves the control to a value (1 pressed, 0 released,
        /// -1..1 for a stick); a press counts as WasPressed in the next frame.</summary>
        public void Set(float value)
        {
            bool was = Mathf.Abs(value_) > 0.5f, now = Mathf.Abs(value) > 0.5f;
            value_ = value;
            if (!was && now) pressedFrame = Time.frameCount + 1;
        }
    }

    public class InputControl : OneAxisInputControl
    {
        public InputControlType Target { get; internal set; }
    }

    public class InputDevice
    {
        private readonly Dictionary<InputControlType, InputControl> controls = new Dictionary<InputControlType, InputControl>();
        public string Name { get; set; } = "Gamepad";

        public InputControl GetControl(InputControlType controlType)
        {
            if (!controls.TryGetValue(controlType, out InputControl control))
                controls[controlType] = control = new InputControl { Target = controlType };
            return control;
        }
    }

    public class PlayerAction : OneAxisInputControl
    {
        internal PlayerActionSet Owner;
        public readonly List<KeyCode> Keys = new List<KeyCode>();
        public InputControlType Control;

        protected override float ReadValue()
        {
            float own = base.ReadValue();
            if (Mathf.Abs(own) > 0f) return own;
            if (Owner != null && Owner.Device != null) return Control == InputControlType.None ? 0f : Owner.Device.GetControl(Control).Value;
            foreach (KeyCode key in Keys) if (Input.GetKey(key)) return 1f;
            return 0f;
        }

        protected override bool ReadPressed()
        {
            if (base.ReadPressed()) return true;
            if (Owner != null && Owner.Device != null) return Control != InputControlType.None && Owner.Device.GetControl(Control).WasPressed;
            foreach (KeyCode key in Keys) if (Input.GetKeyDown(key)) return true;
            return false;
        }
    }

    public abstract class PlayerActionSet
    {
        public InputDevice Device { get; set; }

        /// <summary>
        /// The name is dropped, and the action joins no list in the set. In InControl the action
        /// keeps the name and is added to the set's Actions.
        /// </summary>
        protected PlayerAction CreatePlayerAction(string name) { return new PlayerAction { Owner = this }; }
    }
}
