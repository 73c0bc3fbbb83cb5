// Engine stand-in (Unity is not available here): WWW reads local files at once; there is no network.
using System;
using System.IO;
using System.Text;

namespace UnityEngine {
    public class WWW {
        byte[] m_Bytes = new byte[0];

        // "file://PATH" or a plain path is read at once; any other scheme fails.
        public WWW(string url) {
            this.url = url;
            string path = url ?? string.Empty;
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
                path = path.Substring("file://".Length);
            } else if (path.Contains("://")) {
                error = "no network";
                return;
            }
            try {
                if (!File.Exists(path)) {
                    error = "File not found: " + path;
                    return;
                }
                m_Bytes = File.ReadAllBytes(path);
            } catch (Exception e) {
                error = e.Message;
            }
        }

        public string url { get; private set; }

        public string error { get; private set; }

        public bool isDone {
            get { return true; }
        }

        public byte[] bytes {
            get { return m_Bytes; }
        }

        public int bytesDownloaded {
            get { return m_Bytes.Length; }
        }

        // UTF-8; a leading byte order mark is dropped.
        public string text {
            get {
                var b = m_Bytes;
                bool bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
                return bom ? Encoding.UTF8.GetString(b, 3, b.Length - 3) : Encoding.UTF8.GetString(b);
            }
        }

        // A new texture on every call, null when the data is not an image.
        public Texture2D texture {
            get {
                var tex = new Texture2D(2, 2);
                return tex.LoadImage(m_Bytes) ? tex : null;
            }
        }
    }
}
