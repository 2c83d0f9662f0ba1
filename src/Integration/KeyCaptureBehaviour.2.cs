using System;
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // "Press a key" capture for keyboard settings: click the capture field,
    // then press any key — or Esc to cancel. A plain key is stored as the
    // Unity KeyCode name (e.g. "F9"); when combinations are enabled, held
    // Ctrl/Alt/Shift are prefixed (e.g. "Ctrl+Shift+F9").
    internal sealed class KeyCaptureBehaviour : MonoBehaviour
    {
        // Sink for capture targets that no option spec backs: receives the
        // pressed key and the held modifiers.
        internal delegate void KeyCaptureSink(
            KeyCode key, bool ctrl, bool alt, bool shift);

        private const string Prompt = "Press a key... (Esc cancels)";
        private const string Empty = "—";

        /// <summary>
        /// One capture across all fields: at most one instance is armed at a time.
        /// </summary>
        private static KeyCaptureBehaviour _active;
        /// <summary>
        /// The key table is built once and shared by every instance.
        /// </summary>
        private static KeyCode[] _keys;

        private RegistrationRegistry.RegisteredOption _option; // spec-backed
        private KeyCaptureSink _sink; // constructed callers
        private Func<string> _read; // re-reads the target value on cancel
        private Text _caption;
        private bool _armed;
        private bool _combination;
        private int _armedFrame;

        public void Arm(RegistrationRegistry.RegisteredOption option,
            bool combination, Text caption)
        {
            // A null option leaves the field unarmed and the caption untouched.
            if (option == null)
            {
                return;
            }
            Begin(option, null, null, combination, caption);
        }

        // Constructed callers: no spec backs the value, they supply the sink
        // to write into and a reader to restore on cancel.
        public void Arm(KeyCaptureSink sink, Func<string> read,
            bool combination, Text caption)
        {
            if (sink == null)
            {
                return;
            }
            Begin(null, sink, read, combination, caption);
        }

        private void Begin(RegistrationRegistry.RegisteredOption option,
            KeyCaptureSink sink, Func<string> read,
            bool combination, Text caption)
        {
            // Only one capture at a time: arming another field cancels any
            // field that is still listening (restoring its caption).
            if (_active != null && _active != this)
            {
                // The other field's Cancel restores its caption from its stored value.
                _active.Cancel();
            }
            _option = option;
            _sink = sink;
            _read = read;
            _combination = combination;
            _caption = caption;
            _armed = true;
            _armedFrame = Time.frameCount;
            _active = this;
            if (_caption != null)
            {
                _caption.text = Prompt;
            }
        }

        private void Update()
        {
            if (!_armed)
            {
                return;
            }
            // Ignore the arming frame: the click that armed must not count.
            if (Time.frameCount == _armedFrame)
            {
                return;
            }
            // The table holds every KeyCode except None, mouse and joystick buttons included, so
            // these count as presses too.
            if (!Input.anyKeyDown)
            {
                return;
            }

            // Escape therefore can never be bound.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel(); // restores the previous value's caption
                return;
            }

            // Evaluate this frame's key list; pure modifiers alone wait for
            // a real key (e.g. pressing Shift first then the letter).
            KeyCode key = KeyCode.None;
            KeyCode[] keys = Keys;
            // When several keys go down in one frame, the first in KeyCode order wins.
            for (int i = 0; i < keys.Length; i++)
            {
                if (IsModifier(keys[i]))
                {
                    continue;
                }
                if (Input.GetKeyDown(keys[i]))
                {
                    key = keys[i];
                    break;
                }
            }
            if (key == KeyCode.None)
            {
                return;
            }

            // Modifiers are read as held, not as pressed this frame, so they may have been pressed
            // earlier.
            bool ctrl = Input.GetKey(KeyCode.LeftControl)
                || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt)
                || Input.GetKey(KeyCode.RightAlt);
            bool shift = Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift);
            if (_option != null)
            {
                // Without combinations the modifiers are discarded: Ctrl+F9 is stored as "F9".
                string keyName = _combination
                    ? Combination(key, ctrl, alt, shift)
                    : key.ToString();
                // The log line appears only on a successful write. A failed write still ends the
                // capture.
                if (_option.TryWriteText(keyName)
                    && DSP_Mod_Settings_Plugin.Log != null)
                {
                    DSP_Mod_Settings_Plugin.Log.LogInfo(
                        "[ModSettings] captured '" + keyName + "' for " + _option.Label);
                }
            }
            else if (_sink != null)
            {
                // The sink always gets the modifier flags, even when combinations are off. Any
                // filtering is up to it.
                _sink(key, ctrl, alt, shift);
            }
            Cancel(); // restore the caption to the (written) current value
        }

        private void Cancel()
        {
            if (_caption != null)
            {
                string binding = null;
                // A reader takes precedence over the option. A throwing reader shows the empty
                // mark.
                if (_read != null)
                {
                    try
                    {
                        binding = _read();
                    }
                    catch (Exception)
                    {
                        binding = null;
                    }
                }
                else if (_option != null)
                {
                    _option.TryReadText(out binding);
                }
                _caption.text = string.IsNullOrEmpty(binding) ? Empty : binding;
            }
            _armed = false;
            _option = null;
            _sink = null;
            _read = null;
            _caption = null;
            if (_active == this)
            {
                _active = null;
            }
        }

        // Page rebuilds never leave a dead capture or a stale prompt behind.
        private void OnDestroy()
        {
            Cancel();
            _armed = false;
            _option = null;
            _sink = null;
            _read = null;
            _caption = null;
            if (_active == this)
            {
                _active = null;
            }
        }

        private static string Combination(KeyCode key,
            bool ctrl, bool alt, bool shift)
        {
            string prefix = string.Empty;
            // The prefix order is fixed whatever order the keys were pressed in: Shift then Ctrl
            // then F9 gives "Ctrl+Shift+F9". Command keys count as modifiers but are never
            // written.
            if (ctrl)
            {
                prefix += "Ctrl+";
            }
            if (alt)
            {
                prefix += "Alt+";
            }
            if (shift)
            {
                prefix += "Shift+";
            }
            return prefix + key.ToString();
        }

        private static bool IsModifier(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                case KeyCode.RightCommand:
                case KeyCode.LeftCommand:
                    return true;
                default:
                    return false;
            }
        }

        private static KeyCode[] Keys
        {
            get
            {
                if (_keys == null)
                {
                    // There are two passes, count then copy, to build an array without None.
                    KeyCode[] all = (KeyCode[])Enum.GetValues(typeof(KeyCode));
                    int count = 0;
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] != KeyCode.None)
                        {
                            count++;
                        }
                    }
                    KeyCode[] keys = new KeyCode[count];
                    int cursor = 0;
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (all[i] != KeyCode.None)
                        {
                            keys[cursor++] = all[i];
                        }
                    }
                    _keys = keys;
                }
                return _keys;
            }
        }
    }
}
