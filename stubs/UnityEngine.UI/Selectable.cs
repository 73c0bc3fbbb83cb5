// Engine stand-in (Unity is not available here): UI controls (buttons, sliders, input fields).
using UnityEngine.Events;

namespace UnityEngine.UI {
    public struct ColorBlock {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color disabledColor { get; set; }

        public static ColorBlock defaultColorBlock {
            get {
                var block = new ColorBlock();
                block.normalColor = new Color(1f, 1f, 1f, 1f);
                block.highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f);
                block.disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f);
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

        /// <summary>
        /// Listeners added at runtime with AddListener are copied too, unlike Unity, where a copied
        /// button keeps only the listeners saved with it.
        /// </summary>
        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            var copy = new ButtonClickedEvent();
            if (onClick != null) copy.CopyListenersFrom(onClick);
            onClick = copy;
        }
    }

    public class Slider : Selectable {
        float m_Value;

        // Kept between 0 and 1, the slider's default range.
        public float value {
            get { return m_Value; }
            set { m_Value = Mathf.Clamp01(value); }
        }
    }

    public class InputField : Selectable {
        string m_Text = "";

        public string text {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }
}
