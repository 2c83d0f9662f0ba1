/*
 * Keeps a separate overlay Text showing the field's value while it is unfocused, and swaps to the
 * field's own text component during editing. Sync runs when the overlay is attached and then every
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    // Input field whose text is shown by an overlay while it is not focused.
    // While the field is focused the overlay hides and the field's own text
    // component is shown instead.
    internal sealed class ModInputField : InputField
    {
        private Text _overlay;

        public void AttachOverlay(Text overlay)
        {
            _overlay = overlay;
            Sync();
        }

        private void Update()
        {
            Sync();
        }

        private void Sync()
        {
            if (_overlay == null)
            {
                return;
            }

            bool active = isFocused;
            Text raw = textComponent;
            if (!active)
            {
                _overlay.text = text;
            }

            // Enabled states are only written when they differ, so an idle field makes no changes
            // each frame.
            if (_overlay.enabled == active)
            {
                _overlay.enabled = !active;
            }

            if (raw != null && raw.enabled != active)
            {
                raw.enabled = active;
            }
        }
    }
}
