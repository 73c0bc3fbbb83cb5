/*
 * Resizes a texture to an exact size without stretching: it trims equal margins off the relatively
 * wider side, then resamples bilinearly into a new texture whose pixels are already applied.
 */
using UnityEngine;

public static class TextureScaler {
    /// <summary>
    /// Crops the texture to the target's aspect around its centre, then scales it bilinearly to
    /// width x height.
    /// </summary>
    public static Texture2D CropAndScale(Texture2D texture, int width, int height) {
        float srcW = texture.width, srcH = texture.height;
        float cropW = srcW, cropH = srcH;
        // Example: 400x200 to 100x100 has a ratio of 2 > 1, so cropW = 200 and left = 100, keeping
        // the middle square.
        if (srcW / srcH > (float)width / height) {
            cropW = srcH * width / height;
        } else {
            cropH = srcW * height / width;
        }
        float left = (srcW - cropW) / 2, bottom = (srcH - cropH) / 2;

        var src = texture.GetPixels();
        var dst = new Color[width * height];
        for (int y = 0; y < height; y++) {
            // Maps the centre of the destination pixel into the crop; clamping keeps edge samples
            // inside the source.
            float sy = Mathf.Clamp(bottom + (y + 0.5f) * cropH / height - 0.5f, 0, srcH - 1);
            // Capping y1 makes the last row blend with itself.
            int y0 = (int)sy, y1 = Mathf.Min(y0 + 1, texture.height - 1);
            for (int x = 0; x < width; x++) {
                float sx = Mathf.Clamp(left + (x + 0.5f) * cropW / width - 0.5f, 0, srcW - 1);
                int x0 = (int)sx, x1 = Mathf.Min(x0 + 1, texture.width - 1);
                var lower = Mix(src[y0 * texture.width + x0], src[y0 * texture.width + x1], sx - x0);
                var upper = Mix(src[y1 * texture.width + x0], src[y1 * texture.width + x1], sx - x0);
                dst[y * width + x] = Mix(lower, upper, sy - y0);
            }
        }
        var result = new Texture2D(width, height);
        result.SetPixels(dst);
        result.Apply();
        return result;
    }

    static Color Mix(Color a, Color b, float t) {
        return a + (b - a) * t;
    }
}
