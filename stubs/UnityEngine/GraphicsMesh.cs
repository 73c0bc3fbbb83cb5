// Engine stand-in (Unity is not available here): meshes and mesh filters.
using System;

namespace UnityEngine {
    public class Mesh : Object {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        int[] m_Triangles = new int[0];

        // Setters copy into the existing buffer when the length is unchanged, so a mesh updated
        // every frame does not allocate.
        static T[] CopyInto<T>(T[] buffer, T[] source) {
            if (source == null) return new T[0];
            if (buffer == null || buffer.Length != source.Length) buffer = new T[source.Length];
            Array.Copy(source, buffer, source.Length);
            return buffer;
        }

        public Vector3[] vertices {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = CopyInto(m_Vertices, value); }
        }

        public Vector3[] normals {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = CopyInto(m_Normals, value); }
        }

        public Vector2[] uv {
            get { return (Vector2[])m_UV.Clone(); }
            set { m_UV = CopyInto(m_UV, value); }
        }

        public Color[] colors {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = CopyInto(m_Colors, value); }
        }

        public int[] triangles {
            get { return (int[])m_Triangles.Clone(); }
            // Indices are kept unchecked, unlike Unity, which refuses triangles pointing past the
            // last vertex; RecalculateNormals skips such triangles.
            set { m_Triangles = CopyInto(m_Triangles, value); }
        }

        // Area-weighted vertex normals: each triangle adds its unnormalised face normal
        // Cross(v1 - v0, v2 - v0) to its three vertices, then every sum is normalised.
        public void RecalculateNormals() {
            int n = m_Vertices.Length;
            if (m_Normals.Length != n) m_Normals = new Vector3[n];
            var vs = m_Vertices;
            var ns = m_Normals;
            for (int i = 0; i < n; i++) ns[i] = new Vector3(0f, 0f, 0f);
            var tris = m_Triangles;
            for (int t = 0; t + 2 < tris.Length; t += 3) {
                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                if ((uint)i0 >= (uint)n || (uint)i1 >= (uint)n || (uint)i2 >= (uint)n) continue;
                Vector3 v0 = vs[i0], v1 = vs[i1], v2 = vs[i2];
                float ax = v1.x - v0.x, ay = v1.y - v0.y, az = v1.z - v0.z;
                float bx = v2.x - v0.x, by = v2.y - v0.y, bz = v2.z - v0.z;
                float cx = ay * bz - az * by;
                float cy = az * bx - ax * bz;
                float cz = ax * by - ay * bx;
                ns[i0].x += cx; ns[i0].y += cy; ns[i0].z += cz;
                ns[i1].x += cx; ns[i1].y += cy; ns[i1].z += cz;
                ns[i2].x += cx; ns[i2].y += cy; ns[i2].z += cz;
            }
            for (int i = 0; i < n; i++) {
                float x = ns[i].x, y = ns[i].y, z = ns[i].z;
                float len = (float)Math.Sqrt(x * x + y * y + z * z);
                if (len > 0f) {
                    ns[i].x = x / len; ns[i].y = y / len; ns[i].z = z / len;
                } else {
                    ns[i] = new Vector3(0f, 0f, 0f);
                }
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, which computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }

        /// <summary>
        /// Empty in this stub, unlike Unity, which recomputes the mesh bounds from the vertices.
        /// </summary>
        public void RecalculateBounds() { }

        public void MarkDynamic() { }
    }

    public class MeshFilter : Component {
        Mesh m_Mesh;

        public Mesh mesh {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }
    }
}
