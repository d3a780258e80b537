// Stands in for the TextureScale asset-store script: resizes a Texture2D's pixels in place with bilinear filtering.
using UnityEngine;

public static class TextureScale
{
    public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
    {
        int w = tex.width, h = tex.height;
        Color32[] src = tex.GetPixels32();
        Color32[] dst = new Color32[newWidth * newHeight];
        // Pixel centres map onto pixel centres; the same size keeps every pixel as it is.
        float rx = (float)w / newWidth, ry = (float)h / newHeight;
        for (int y = 0; y < newHeight; y++)
        {
            float sy = Mathf.Clamp((y + 0.5f) * ry - 0.5f, 0f, h - 1);
            int y0 = (int)sy, y1 = Mathf.Min(y0 + 1, h - 1);
            float fy = sy - y0;
            for (int x = 0; x < newWidth; x++)
            {
                float sx = Mathf.Clamp((x + 0.5f) * rx - 0.5f, 0f, w - 1);
                int x0 = (int)sx, x1 = Mathf.Min(x0 + 1, w - 1);
                float fx = sx - x0;
                Color32 a = src[y0 * w + x0], b = src[y0 * w + x1], c = src[y1 * w + x0], d = src[y1 * w + x1];
                float wa = (1 - fx) * (1 - fy), wb = fx * (1 - fy), wc = (1 - fx) * fy, wd = fx * fy;
                dst[y * newWidth + x] = new Color32(
                    (byte)(a.r * wa + b.r * wb + c.r * wc + d.r * wd + 0.5f),
                    (byte)(a.g * wa + b.g * wb + c.g * wc + d.g * wd + 0.5f),
                    (byte)(a.b * wa + b.b * wb + c.b * wc + d.b * wd + 0.5f),
                    (byte)(a.a * wa + b.a * wb + c.a * wc + d.a * wd + 0.5f));
            }
        }
        tex.Resize(newWidth, newHeight);
        tex.SetPixels32(dst);
        tex.Apply();
    }
}
