/*
 * Waits for the next key press after a hotkey box is armed, then writes it into a registered
 * option as text or passes it to a callback. Only one capture runs at a time: the static _active
 * slot makes a newly armed instance cancel the previous one. Update skips the arming frame,
 * cancels on Escape, takes the first non-modifier key pressed and reads Ctrl, Alt and Shift as
 * held keys. Cancel then resets the caption from the stored value and clears all fields, after a
 * capture as well as on abort.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // Press-a-key capture behind the key button of a settings row.
    internal sealed class KeyCaptureBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Receives the raw key and modifier flags; formatting them is left to the receiver.
        /// </summary>
        internal delegate void KeyCaptureSink(KeyCode key, bool ctrl, bool alt, bool shift);

        private const string Prompt = "Press a key... (Esc cancels)";
        /// <summary>
        /// Caption shown when the current value reads back as null or empty.
        /// </summary>
        private const string Empty = "—";

        private static KeyCaptureBehaviour _active;
        private static KeyCode[] _keys;

        private RegistrationRegistry.RegisteredOption _option;
        private KeyCaptureSink _sink;
        private Func<string> _read;
        private Text _caption;
        private bool _armed;
        private bool _combination;
        /// <summary>
        /// Frame of arming; KeyCode includes the mouse buttons, so without skipping that frame the
        /// click that armed the box could be captured as the key.
        /// </summary>
        private int _armedFrame;

        /// <summary>
        /// Option overload: the key is written as text into the option, and the caption is restored
        /// from the option's text.
        /// </summary>
        public void Arm(RegistrationRegistry.RegisteredOption option, bool combination, Text caption)
        {
            if (option == null)
            {
                return;
            }

            Begin(option, null, null, combination, caption);
        }

        /// <summary>
        /// Callback overload: read supplies the caption text after capture or cancel.
        /// </summary>
        public void Arm(KeyCaptureSink sink, Func<string> read, bool combination, Text caption)
        {
            if (sink == null)
            {
                return;
            }

            Begin(null, sink, read, combination, caption);
        }

        private void Begin(RegistrationRegistry.RegisteredOption option, KeyCaptureSink sink, Func<string> read,
            bool combination, Text caption)
        {
            // Cancelling the previous instance restores its caption, so only this box shows the
            // prompt.
            if (_active != null && _active != this)
            {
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

            if (Time.frameCount == _armedFrame)
            {
                return;
            }

            // Cheap gate: nothing pressed this frame, so there is nothing to do.
            if (!Input.anyKeyDown)
            {
                return;
            }

            // Escape writes nothing; the caption reverts to the current value.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
                return;
            }

            // Takes the first non-modifier key down in enum order, so if several are pressed in
            // one frame only one is taken. Modifiers alone never finish a capture and the box
            // stays armed.
            KeyCode[] keys = Keys;
            KeyCode key = KeyCode.None;
            for (int i = 0; i < keys.Length; i++)
            {
                KeyCode candidate = keys[i];
                if (IsModifier(candidate))
                {
                    continue;
                }

                if (Input.GetKeyDown(candidate))
                {
                    key = candidate;
                    break;
                }
            }

            if (key == KeyCode.None)
            {
                return;
            }

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            if (_option != null)
            {
                // With Ctrl and Shift held and F pressed, combination mode stores "Ctrl+Shift+F";
                // otherwise just "F".
                string value = _combination ? Combination(key, ctrl, alt, shift) : key.ToString();
                string before;
                // Reading before and after shows whether the stored text really changed. A failed
                // read falls back to the new value, which counts as unchanged.
                if (!_option.TryReadText(out before))
                {
                    before = value;
                }

                if (_option.TryWriteText(value))
                {
                    string after;
                    if (!_option.TryReadText(out after))
                    {
                        after = value;
                    }

                    TypedRows.RestartSignal(_option, !string.Equals(before, after, StringComparison.Ordinal));
                }
            }
            else if (_sink != null)
            {
                _sink(key, ctrl, alt, shift);
            }

            // Also runs after a capture, so the caption shows the value as stored rather than what
            // was typed.
            Cancel();
        }

        /// <summary>
        /// The caption comes from _read when one was given, with any exception showing the dash,
        /// and otherwise from the option's text.
        /// </summary>
        private void Cancel()
        {
            if (_caption != null)
            {
                string current = null;
                if (_read != null)
                {
                    try
                    {
                        current = _read();
                    }
                    catch (Exception)
                    {
                        current = null;
                    }
                }
                else if (_option != null)
                {
                    _option.TryReadText(out current);
                }

                _caption.text = string.IsNullOrEmpty(current) ? Empty : current;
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

        /// <summary>
        /// Cancel already clears these fields and releases _active; the repeated steps have the
        /// same effect.
        /// </summary>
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

        /// <summary>
        /// Prefixes always follow the fixed order Ctrl, Alt, Shift, whatever order they were
        /// pressed in.
        /// </summary>
        internal static string Combination(KeyCode key, bool ctrl, bool alt, bool shift)
        {
            string prefix = string.Empty;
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

        /// <summary>
        /// Command keys are skipped as main keys, but no flag reports them.
        /// </summary>
        private static bool IsModifier(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                case KeyCode.LeftCommand:
                case KeyCode.RightCommand:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Built once on first use with KeyCode.None left out; the first pass counts entries so the
        /// array is sized exactly.
        /// </summary>
        private static KeyCode[] Keys
        {
            get
            {
                if (_keys == null)
                {
                    Array values = Enum.GetValues(typeof(KeyCode));
                    int count = 0;
                    for (int i = 0; i < values.Length; i++)
                    {
                        if ((KeyCode)values.GetValue(i) != KeyCode.None)
                        {
                            count++;
                        }
                    }

                    KeyCode[] packed = new KeyCode[count];
                    int index = 0;
                    for (int i = 0; i < values.Length; i++)
                    {
                        KeyCode key = (KeyCode)values.GetValue(i);
                        if (key != KeyCode.None)
                        {
                            packed[index++] = key;
                        }
                    }

                    _keys = packed;
                }

                return _keys;
            }
        }
    }
}
