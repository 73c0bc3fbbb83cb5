// Engine stand-in (Unity is not available here): cameras (orthographic screen/world maths, nothing is drawn), lights and rendering enums.
namespace UnityEngine.Rendering {
    public enum GraphicsTier {
        Tier1 = 0,
    }

    public enum GraphicsDeviceType {
        Null = 4,
    }
}

namespace UnityEngine {
    // The camera looks along +z; its rotation is ignored. One orthographicSize is half the view
    // height in world units.
    public class Camera : Behaviour {
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(49f / 255f, 77f / 255f, 121f / 255f, 5f / 255f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        public int pixelHeight {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        public float aspect {
            get { return (float)pixelWidth / pixelHeight; }
        }

        // The Camera of the active object named "MainCamera", looked up on every call.
        public static Camera main {
            get {
                var go = GameObject.Find("MainCamera");
                return go != null ? go.GetComponent<Camera>() : null;
            }
        }

        // Nothing is drawn: the target is filled with the background colour.
        public void Render() {
            var rt = targetTexture;
            if (rt == null) return;
            var pixels = rt.m_Pixels;
            var bg = backgroundColor;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = bg;
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) {
            Vector3 pos = transform.position;
            float x = pos.x + (position.x / pixelWidth - 0.5f) * 2f * orthographicSize * aspect;
            float y = pos.y + (position.y / pixelHeight - 0.5f) * 2f * orthographicSize;
            return new Vector3(x, y, pos.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) {
            Vector3 pos = transform.position;
            float x = ((position.x - pos.x) / (2f * orthographicSize * aspect) + 0.5f) * pixelWidth;
            float y = ((position.y - pos.y) / (2f * orthographicSize) + 0.5f) * pixelHeight;
            return new Vector3(x, y, position.z - pos.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position) {
            Vector3 p = WorldToScreenPoint(position);
            return new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        }
    }

    public class Light : Behaviour {
    }
}
