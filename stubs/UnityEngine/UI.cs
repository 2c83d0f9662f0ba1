/*
 * Stand-in for UnityEngine.UI: the controls the plug-in builds. Their state changes fire their
 * events as in Unity (a toggle's isOn, a slider's value, an input field's text); the host clicks a
 * button by invoking its onClick. No layout or drawing is done.
 */
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Values live in plain properties except Toggle.isOn, Slider.value and InputField.text, whose
    /// setters fire the control's event only when the stored value really changes.
    /// </summary>
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// This stub leaves the colour block at all-zero colours, while Unity starts a Selectable
        /// with its default colour block.
        /// </summary>
        public ColorBlock colors { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return _isOn; }
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : UnityEvent<float> { }

        private float _value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged = new SliderEvent();

        /// <summary>Clamped to the range and rounded for whole numbers; a change fires onValueChanged.</summary>
        public float value
        {
            get { return _value; }
            set
            {
                float next = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) next = (float)System.Math.Round(next);
                if (next == _value) return;
                _value = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public bool inertia { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard }

        public enum LineType { SingleLine }

        public class SubmitEvent : UnityEvent<string> { }

        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        /// <summary>
        /// Always false in this stub, while Unity reports whether the field holds keyboard focus.
        /// </summary>
        public bool isFocused { get { return false; } }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        /// <summary>A change fires onValueChanged; the host ends an edit by invoking onEndEdit.</summary>
        public string text
        {
            get { return _text; }
            set
            {
                // Unity also cuts text longer than a positive characterLimit when it is set, while
                // this stub keeps the whole string.
                string next = value ?? string.Empty;
                if (next == _text) return;
                _text = next;
                if (textComponent != null) textComponent.text = next;
                onValueChanged.Invoke(next);
            }
        }
    }

    public class RectMask2D : UIBehaviour { }

    public class Mask : UIBehaviour { }
}
