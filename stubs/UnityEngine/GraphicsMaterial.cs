// Engine stand-in (Unity is not available here): materials and renderers.
namespace UnityEngine {
    public class Material : Object {
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 mainTextureOffset { get; set; } = new Vector2(0f, 0f);
        public int renderQueue { get; set; } = 2000;

        public Material() { }

        public Material(Material source) {
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            renderQueue = source.renderQueue;
        }

        // Shader properties change nothing here: nothing is rendered.
        public void SetFloat(string propertyName, float value) {
        }
    }

    public class Renderer : Component {
        Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material material {
            // This getter returns the shared instance itself, whereas Unity's material getter
            // gives this renderer its own copy on first access.
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material sharedMaterial {
            get { return material; }
            set { material = value; }
        }

        public Material[] materials {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        protected internal override void OnCloned(Component source) {
            base.OnCloned(source);
            m_Materials = (Material[])m_Materials.Clone();
        }
    }

    public class MeshRenderer : Renderer {
    }
}
