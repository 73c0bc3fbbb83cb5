/*
 * Static helpers that share no state besides referenceFPS: they search object hierarchies, make
 * per-frame lerp factors independent of frame rate, store dates in PlayerPrefs as round-trip
 * strings, read files through WWW synchronously, copy GPU textures into readable ones, test world
 * points against the screen and UI, ease values on an S-curve, and encode base64 for file names.
 * The texture helpers borrow RenderTexture.active and camera settings, then put them back before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

public static class GameUtils {
    // the frame rate that per-frame lerp factors are tuned for
    public static float referenceFPS = 30f;

    /// <summary>
    /// Searches all descendants, active or not, breadth first, for the exact name.
    /// </summary>
    public static Transform FindDeepChild(Transform parent, string name) {
        // Breadth first means a shallower match wins over a deeper one. The parent's own name is
        // never compared, and null comes back when nothing matches.
        var queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0) {
            var current = queue.Dequeue();
            foreach (Transform child in current) {
                if (child.name == name) {
                    return child;
                }
                queue.Enqueue(child);
            }
        }
        return null;
    }

    public static GameObject FindDeepChild(GameObject parent, string name) {
        var child = FindDeepChild(parent.transform, name);
        return child == null ? null : child.gameObject;
    }

    /// <summary>
    /// A lerp factor tuned per frame at referenceFPS, made to give the same result per second at
    /// the current frame rate.
    /// </summary>
    public static float LerpTimeFactor(float factor) {
        // At 60 fps, deltaTime 1/60 times 30 gives exponent 0.5, so 0.9 becomes about 0.949 per
        // frame. Two such frames multiply back to 0.9, the same as one frame at 30 fps.
        return Mathf.Pow(factor, Time.deltaTime * referenceFPS);
    }

    public static string DateToStr(DateTime date) {
        // The "o" format keeps the DateTimeKind, so StrToDate's RoundtripKind returns a UTC time
        // as UTC.
        return date.ToString("o", CultureInfo.InvariantCulture);
    }

    public static DateTime StrToDate(string str) {
        return DateTime.Parse(str, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public static void SetPrefsDate(string key, DateTime date) {
        PlayerPrefs.SetString(key, DateToStr(date));
    }

    public static DateTime GetPrefsDate(string key, DateTime defaultDate) {
        // A missing key yields defaultDate; a stored string that does not parse throws.
        return PlayerPrefs.HasKey(key) ? StrToDate(PlayerPrefs.GetString(key)) : defaultDate;
    }

    public static WWW ReadFromFile(string path) {
        var www = new WWW(path.Contains("://") ? path : "file://" + path);
        // Spins until the request finishes, so the caller always gets a completed WWW and must
        // check its error itself.
        while (!www.isDone) {
        }
        return www;
    }

    public static Texture2D TextureToReadable(Texture texture) {
        // ReadPixels reads from RenderTexture.active, so the source is blitted into a temporary
        // target first. The active target is then swapped in and restored afterwards.
        var renderTex = RenderTexture.GetTemporary(texture.width, texture.height, 0);
        Graphics.Blit(texture, renderTex);
        var previous = RenderTexture.active;
        RenderTexture.active = renderTex;
        var readable = new Texture2D(texture.width, texture.height);
        readable.ReadPixels(new Rect(0, 0, renderTex.width, renderTex.height), 0, 0);
        readable.Apply();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(renderTex);
        readable.name = texture.name;
        return readable;
    }

    /// <summary>
    /// Renders the given layers of the camera into a texture, reusing tx when it has the size.
    /// </summary>
    public static Texture2D RenderToTexture(Camera camera, int width, int height, List<string> layers, Texture2D tx = null) {
        var renderTex = RenderTexture.GetTemporary(width, height, 24);
        var prevTarget = camera.targetTexture;
        var prevMask = camera.cullingMask;
        camera.targetTexture = renderTex;
        // Only the named layers are drawn; the camera's target and mask are restored below so it
        // renders normally again.
        camera.cullingMask = LayerMask.GetMask(layers.ToArray());
        camera.Render();

        var previous = RenderTexture.active;
        RenderTexture.active = renderTex;
        // tx is reused only at the exact size; otherwise a new RGB24 texture without mipmaps
        // replaces it.
        if (tx == null || tx.width != width || tx.height != height) {
            tx = new Texture2D(width, height, TextureFormat.RGB24, false);
        }
        tx.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        tx.Apply();
        RenderTexture.active = previous;

        camera.targetTexture = prevTarget;
        camera.cullingMask = prevMask;
        RenderTexture.ReleaseTemporary(renderTex);
        return tx;
    }

    public static string CleanObjName(string name) {
        return name.Replace(" (Instance)", string.Empty).Replace("(Clone)", string.Empty);
    }

    public static bool IsWorldVectorInScreen(Vector3 v) {
        var p = Camera.main.WorldToViewportPoint(v);
        // Viewport coordinates run 0 to 1, and the edges count as inside.
        return p.x >= 0 && p.x <= 1 && p.y >= 0 && p.y <= 1;
    }

    public static bool IsWorldVectorOverGUI(Vector3 v) {
        var pointer = new PointerEventData(EventSystem.current);
        pointer.position = Camera.main.WorldToScreenPoint(v);
        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointer, results);
        // Any UI raycast hit at that screen point counts as over the GUI.
        return results.Count > 0;
    }

    public static Vector3 SetV3xyz(Vector3 v, float? x, float? y, float? z) {
        // A null component keeps v's value.
        return new Vector3(x ?? v.x, y ?? v.y, z ?? v.z);
    }

    public static Vector2 SetV2xy(Vector2 v, float? x, float? y) {
        return new Vector2(x ?? v.x, y ?? v.y);
    }

    public static float EaseSigmoid(float t) {
        return EaseSigmoid(t, 10, 0);
    }

    /// <summary>
    /// A logistic curve scaled to run from 0 at t=0 to 1 at t=1. The shift moves its middle away
    /// from t=0.5, in halves of the range: -1 starts the curve at its steepest point.
    /// </summary>
    public static float EaseSigmoid(float t, float steepness, float shift) {
        // With steepness 10 and shift 0: mid 0.5, start = Sigmoid(-5) ≈ 0.0067, end ≈ 0.9933. So
        // t=0.5 maps to exactly 0.5, and t=0 and t=1 map to 0 and 1.
        float mid = 0.5f + shift * 0.5f;
        float start = Sigmoid(-mid * steepness);
        float end = Sigmoid((1 - mid) * steepness);
        // t is clamped first, so inputs outside 0..1 give 0 or 1.
        return (Sigmoid((Mathf.Clamp01(t) - mid) * steepness) - start) / (end - start);
    }

    static float Sigmoid(float x) {
        return 1f / (1f + Mathf.Exp(-x));
    }

    public static float[] GetColorHSV(Color color) {
        var hsv = new float[3];
        Color.RGBToHSV(color, out hsv[0], out hsv[1], out hsv[2]);
        return hsv;
    }

    public static string Base64Decode(string encoded) {
        // Invalid base64 throws FormatException.
        return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
    }

    // base64 can hold '/', which can't stand in a file name
    public static string Base64NoSlashEncode(string plain) {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain)).Replace('/', '_');
    }

    public static string Base64NoSlashDecode(string encoded) {
        // Standard base64 never emits '_', so this mapping back to '/' restores the encoding
        // exactly.
        return Base64Decode(encoded.Replace('_', '/'));
    }
}
