// Engine stand-in (Unity is not available here): UI controls (buttons, sliders, input fields).
using UnityEngine.Events;

namespace UnityEngine.UI {
    public struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock {
            get {
                var block = new ColorBlock();
                block.normalColor = new Color(1f, 1f, 1f, 1f);
                block.highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f);
                block.pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f);
                block.disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f);
                block.colorMultiplier = 1f;
                block.fadeDuration = 0.1f;
                return block;
            }
        }
    }

    public class Selectable : Behaviour {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }

    // A copied control gets its own events, holding the listeners the original had.
    public class Button : Selectable {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            var copy = new ButtonClickedEvent();
            if (onClick != null) copy.CopyListenersFrom(onClick);
            onClick = copy;
        }
    }

    public class Slider : Selectable {
        public class SliderEvent : UnityEvent<float> { }

        float m_Value;

        public float minValue { get; set; } = 0f;
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        // Kept between minValue and maxValue; a change calls onValueChanged.
        public float value {
            get { return m_Value; }
            set {
                float v = Mathf.Clamp(value, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
                if (v == m_Value) return;
                m_Value = v;
                if (onValueChanged != null) onValueChanged.Invoke(v);
            }
        }

        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            var copy = new SliderEvent();
            if (onValueChanged != null) copy.CopyListenersFrom(onValueChanged);
            onValueChanged = copy;
        }
    }

    public class InputField : Selectable {
        public class SubmitEvent : UnityEvent<string> { }

        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "";

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        // A change calls onValueChanged (onEndEdit is for the one who ends the edit).
        public string text {
            get { return m_Text; }
            set {
                string v = value ?? "";
                if (v == m_Text) return;
                m_Text = v;
                if (onValueChanged != null) onValueChanged.Invoke(v);
            }
        }

        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            var endEdit = new SubmitEvent();
            if (onEndEdit != null) endEdit.CopyListenersFrom(onEndEdit);
            onEndEdit = endEdit;
            var changed = new OnChangeEvent();
            if (onValueChanged != null) changed.CopyListenersFrom(onValueChanged);
            onValueChanged = changed;
        }
    }
}
