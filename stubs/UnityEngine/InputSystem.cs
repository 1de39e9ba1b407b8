// Stand-in for Unity's Input System: a keyboard and a gamepad on which the host presses and
// releases controls, typed text, and actions whose bound controls fire them at the start of a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Space, Enter, Escape, Backspace, Tab, LeftCtrl, RightCtrl, UpArrow, DownArrow, LeftArrow, RightArrow
    }

    public class InputControl
    {
        private static readonly List<ButtonControl> Pressed = new List<ButtonControl>();
        private protected static int presses;

        internal InputControl(InputDevice device)
        {
            this.device = device;
        }

        internal InputDevice device { get; }

        internal static void Track(ButtonControl control) => Pressed.Add(control);

        internal static void EndFrame()
        {
            foreach (ButtonControl control in Pressed)
            {
                control.wasPressedThisFrame = false;
            }
            Pressed.RemoveAll(c => !c.isPressed);
        }

        internal static void ReleaseAll()
        {
            foreach (ButtonControl control in Pressed)
            {
                control.isPressed = false;
                control.wasPressedThisFrame = false;
            }
            Pressed.Clear();
        }
    }

    public class ButtonControl : InputControl
    {
        internal ButtonControl(InputDevice device) : base(device)
        {
        }

        public bool isPressed { get; internal set; }

        public bool wasPressedThisFrame { get; internal set; }

        /// <summary>
        /// Unity's ButtonControl has no Press or Release methods; there, a control's state changes
        /// only through input events queued to the device.
        /// </summary>
        public void Press()
        {
            if (!isPressed)
            {
                isPressed = true;
                wasPressedThisFrame = true;
                device.lastUpdateTime = ++presses;
                Track(this);
            }
        }

        public void Release()
        {
            isPressed = false;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device) : base(device)
        {
        }
    }

    // lastUpdateTime orders the devices by their latest press.
    public class InputDevice
    {
        /// <summary>
        /// Unity gives lastUpdateTime as the time in seconds of the device's latest state event,
        /// while here it is a counter of presses across all devices.
        /// </summary>
        public double lastUpdateTime { get; internal set; }
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public event Action<char> onTextInput;

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    control = new KeyControl(this);
                    keys[key] = control;
                }
                return control;
            }
        }

        public KeyControl fKey => this[Key.F];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];

        // One typed character: its key goes down, and the character reaches the text listeners.
        public void Type(char character)
        {
            Key key = char.IsDigit(character) ? Key.Digit0 + (character - '0')
                : char.IsAsciiLetter(character) ? Key.A + (char.ToUpperInvariant(character) - 'A')
                : character == ' ' ? Key.Space : Key.None;
            if (key != Key.None)
            {
                this[key].Press();
            }
            onTextInput?.Invoke(character);
        }
    }

    public sealed class Gamepad : InputDevice
    {
        private Gamepad()
        {
            selectButton = new ButtonControl(this);
        }

        /// <summary>
        /// This is never null here, unlike Unity, where Gamepad.current is null while no gamepad is
        /// connected.
        /// </summary>
        public static Gamepad current { get; } = new Gamepad();

        public ButtonControl selectButton { get; }
    }

    // An action fires performed once for each frame in which one of its bound controls went down.
    public sealed class InputAction
    {
        private static readonly List<InputAction> Enabled = new List<InputAction>();

        private readonly InputControl[] bindings;

        /// <summary>
        /// Unity's InputAction constructor takes a name, an action type and a binding path string,
        /// not the controls themselves.
        /// </summary>
        public InputAction(params InputControl[] bindings)
        {
            this.bindings = bindings;
        }

        public event Action<CallbackContext> performed;

        public void Enable()
        {
            Enabled.Add(this);
        }

        public void Disable()
        {
            Enabled.Remove(this);
        }

        internal static void DispatchPressed()
        {
            foreach (InputAction action in Enabled.ToArray())
            {
                foreach (InputControl control in action.bindings)
                {
                    if (control is ButtonControl button && button.wasPressedThisFrame)
                    {
                        action.performed?.Invoke(new CallbackContext(control));
                        break;
                    }
                }
            }
        }

        public readonly struct CallbackContext
        {
            public CallbackContext(InputControl control)
            {
                this.control = control;
            }

            public InputControl control { get; }
        }
    }
}
