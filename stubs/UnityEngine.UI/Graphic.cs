// Engine stand-in (Unity is not available here): UI graphics (text, images) and canvases; nothing is drawn.
namespace UnityEngine.UI {
    public class Graphic : Behaviour {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic {
        string m_Text = "";

        public string text {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }
    }

    public class RawImage : Graphic {
        public Texture texture { get; set; }
    }

    public class Image : Graphic {
    }

    public class Canvas : Behaviour {
    }
}
