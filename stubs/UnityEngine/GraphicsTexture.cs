// Engine stand-in (Unity is not available here): textures (pixels kept in memory, image files through ImageSharp), render textures and Graphics.Blit.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine {
    public enum TextureFormat {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum TextureWrapMode {
        Clamp = 1,
    }

    // Pixels are stored row by row, row 0 being the BOTTOM row of the image.
    public class Texture : Object {
        internal int m_Width;
        internal int m_Height;
        internal Color[] m_Pixels = new Color[0];

        protected Texture() { }

        public int width {
            get { return m_Width; }
        }

        public int height {
            get { return m_Height; }
        }

        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int w, int h) {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = new Color[m_Width * m_Height];
        }
    }

    public class Texture2D : Texture {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and only the full-size pixels are kept, whereas Unity also allocates
        /// the smaller mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            format = textureFormat;
            Allocate(width, height);
        }

        public Color[] GetPixels() {
            return (Color[])m_Pixels.Clone();
        }

        public void SetPixels(Color[] colors) {
            if (colors == null) throw new ArgumentNullException("colors");
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("SetPixels: the array has " + colors.Length + " pixels, the texture " + m_Pixels.Length);
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        public Color32[] GetPixels32() {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels[i];
            return result;
        }

        /// <summary>
        /// Empty: pixels live only in memory here, so nothing is uploaded to the GPU as in Unity.
        /// </summary>
        public void Apply() { }

        // Copies from RenderTexture.active (source rect in its pixels, origin bottom left). With
        // no active render texture the screen is read, which shows nothing: black.
        public void ReadPixels(Rect source, int destX, int destY) {
            var rt = RenderTexture.active;
            int srcW = rt != null ? rt.m_Width : Screen.width;
            int srcH = rt != null ? rt.m_Height : Screen.height;
            int sx = (int)source.x, sy = (int)source.y;
            int sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++) {
                int fy = sy + j, ty = destY + j;
                if (fy < 0 || fy >= srcH || ty < 0 || ty >= m_Height) continue;
                for (int i = 0; i < sw; i++) {
                    int fx = sx + i, tx = destX + i;
                    if (fx < 0 || fx >= srcW || tx < 0 || tx >= m_Width) continue;
                    m_Pixels[ty * m_Width + tx] = rt != null ? rt.m_Pixels[fy * srcW + fx] : Color.black;
                }
            }
        }

        // Decodes any image ImageSharp reads (PNG, JPG, GIF, BMP, ...); the texture takes the
        // image's size. Returns false and leaves the texture unchanged when it cannot.
        public bool LoadImage(byte[] data) {
            if (data == null || data.Length == 0) return false;
            Image<Rgba32> image;
            try {
                image = Image.Load<Rgba32>(data);
            } catch (Exception) {
                return false;
            }
            using (image) {
                int w = image.Width, h = image.Height;
                var buffer = new Rgba32[w * h];
                image.CopyPixelDataTo(buffer);
                Allocate(w, h);
                for (int y = 0; y < h; y++) {
                    int from = (h - 1 - y) * w, to = y * w;
                    for (int x = 0; x < w; x++) {
                        var p = buffer[from + x];
                        m_Pixels[to + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                    }
                }
            }
            return true;
        }

        public byte[] EncodeToPNG() {
            var encoder = new PngEncoder();
            encoder.BitDepth = PngBitDepth.Bit8;
            encoder.ColorType = format == TextureFormat.RGB24 ? PngColorType.Rgb : PngColorType.RgbWithAlpha;
            return Encode(encoder);
        }

        public byte[] EncodeToJPG() {
            var encoder = new JpegEncoder();
            encoder.Quality = 75;
            return Encode(encoder);
        }

        byte[] Encode(SixLabors.ImageSharp.Formats.IImageEncoder encoder) {
            int w = m_Width, h = m_Height;
            var buffer = new Rgba32[w * h];
            for (int y = 0; y < h; y++) {
                int from = (h - 1 - y) * w, to = y * w;
                for (int x = 0; x < w; x++) {
                    Color32 c = m_Pixels[from + x];
                    buffer[to + x] = new Rgba32(c.r, c.g, c.b, c.a);
                }
            }
            using (var image = Image.LoadPixelData<Rgba32>(buffer, w, h))
            using (var stream = new MemoryStream()) {
                image.Save(stream, encoder);
                return stream.ToArray();
            }
        }
    }

    public class RenderTexture : Texture {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// depth is ignored in this stub; Unity gives the texture a depth buffer of that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) {
            Allocate(width, height);
        }

        /// <summary>
        /// Always a new texture, whereas Unity reuses released ones from a pool; ReleaseTemporary
        /// is empty to match.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) {
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static partial class Graphics {
        // Copies the source pixels into dest, nearest-neighbour scaled when the sizes differ. A
        // null dest is the screen, where nothing is drawn.
        public static void Blit(Texture source, RenderTexture dest) {
            if (source == null || dest == null) return;
            int sw = source.m_Width, sh = source.m_Height, dw = dest.m_Width, dh = dest.m_Height;
            if (sw == 0 || sh == 0) return;
            var src = source.m_Pixels;
            var dst = dest.m_Pixels;
            for (int y = 0; y < dh; y++) {
                int fy = (int)(((long)y * 2 + 1) * sh / (2L * dh));
                for (int x = 0; x < dw; x++) {
                    int fx = (int)(((long)x * 2 + 1) * sw / (2L * dw));
                    dst[y * dw + x] = src[fy * sw + fx];
                }
            }
        }
    }
}
