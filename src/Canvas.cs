using System;
using UnityEngine;

namespace SkyGuard;

// A software-drawn overlay: pixels are painted on the CPU and uploaded to a texture on a quad.
// Origin is bottom-left, y up; everything is clipped to the canvas.
internal sealed class Canvas
{
    public int W { get; }
    public int H { get; }

    private readonly Color32[] _px;
    private readonly Texture2D _tex;
    private readonly Material _mat;

    public Canvas(Transform quad, int w, int h, bool ownMaterial)
    {
        W = w; H = h;
        _px = new Color32[w * h];
        // Point filtering keeps the block font crisp when the quad magnifies it.
        _tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        var r = quad != null ? quad.GetComponent<Renderer>() : null;
        // A material copy stops quads that share one prefab material from showing each other's screen.
        if (r != null) _mat = ownMaterial ? r.material : r.sharedMaterial;
    }

    public void Clear() => Array.Clear(_px);

    public void Fill(int x, int y, int w, int h, Color32 c)
    {
        int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
        int x1 = Math.Min(x + w, W), y1 = Math.Min(y + h, H);
        for (int j = y0; j < y1; j++)
            for (int i = x0; i < x1; i++) _px[j * W + i] = c;
    }

    private void Set(int x, int y, Color32 c)
    {
        if ((uint)x < (uint)W && (uint)y < (uint)H) _px[y * W + x] = c;
    }

    // y is the top row; glyph rows run downward, each font pixel a scale×scale block.
    public void Text(string s, int x, int y, Color32 c, int scale)
    {
        if (s == null) return;
        for (int n = 0; n < s.Length; n++, x += 6 * scale)
        {
            int g = Chars.IndexOf(char.ToUpperInvariant(s[n]));
            if (g < 0) continue;    // unknown characters still take their cell
            for (int r = 0; r < 7; r++)
                for (int col = 0; col < 5; col++)
                    if ((Font[g * 7 + r] >> (4 - col) & 1) != 0)
                        Fill(x + col * scale, y - (r + 1) * scale + 1, scale, scale, c);
        }
    }

    public void Box(int cx, int cy, int r, Color32 c) => Fill(cx - r, cy - r, 2 * r + 1, 2 * r + 1, c);

    // Midpoint circle: eight-way symmetry, one pixel per step along the slower axis, so no gaps.
    public void Ring(int cx, int cy, int r, Color32 c)
    {
        if (r < 0) return;
        int x = r, y = 0, d = 1 - r;
        while (x >= y)
        {
            Set(cx + x, cy + y, c); Set(cx - x, cy + y, c); Set(cx + x, cy - y, c); Set(cx - x, cy - y, c);
            Set(cx + y, cy + x, c); Set(cx - y, cy + x, c); Set(cx + y, cy - x, c); Set(cx - y, cy - x, c);
            y++;
            if (d < 0) d += 2 * y + 1;
            else { x--; d += 2 * (y - x) + 1; }
        }
    }

    public void Line(int x0, int y0, int x1, int y1, Color32 c)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            Set(x0, y0, c);
            if (x0 == x1 && y0 == y1) return;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    public void Show()
    {
        _tex.SetPixels32(_px);
        _tex.Apply();
        if (_mat != null) _mat.mainTexture = _tex;
    }

    public void Dispose() => UnityEngine.Object.Destroy(_tex);

    // Camera textures hold garbage until first rendered; clearing once hides that.
    public static void Black(RenderTexture rt)
    {
        if (rt == null) return;
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        GL.Clear(true, true, Color.black);
        RenderTexture.active = prev;
    }

    // 5×7 glyphs, seven rows top to bottom, bit 4 the left column.
    private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.:/-+";
    private static readonly byte[] Font = Convert.FromHexString(
        "0E11111F111111" + "1E11111E11111E" + "0E11101010110E" + "1E11111111111E" + "1F10101E10101F" +
        "1F10101E101010" + "0E11101711110F" + "1111111F111111" + "0E04040404040E" + "0702020202120C" +
        "11121418141211" + "1010101010101F" + "111B1515111111" + "11111915131111" + "0E11111111110E" +
        "1E11111E101010" + "0E11111115120D" + "1E11111E141211" + "0F10100E01011E" + "1F040404040404" +
        "1111111111110E" + "11111111110A04" + "1111111515150A" + "11110A040A1111" + "11110A04040404" +
        "1F01020408101F" + "0E11131519110E" + "040C040404040E" + "0E11010204081F" + "1F02040201110E" +
        "02060A121F0202" + "1F101E0101110E" + "0608101E11110E" + "1F010204080808" + "0E11110E11110E" +
        "0E11110F01020C" + "00000000000C0C" + "000C0C000C0C00" + "01010204081010" + "0000001F000000" +
        "0004041F040400");
}
