/*
 * Builds a 32×32 white-on-transparent clock texture one pixel at a time.
 */
using UnityEngine;

namespace Alarmy;

/// <summary>
/// Draws the toolbar icon in code: a ring for the clock face and two hands.
/// </summary>
public static class ClockIcon
{
    public static Texture2D Create()
    {
        const int size = 32;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Distances are measured from the texture centre at 15.5; for example, pixel (15, 29)
            // has d ≈ 13.5, which falls inside the 12 to 14.5 ring band.
            float dx = x - (size - 1) / 2f, dy = y - (size - 1) / 2f;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            bool ring = d >= 12f && d <= 14.5f;                                  // ~25px clock face
            // Unity puts row 0 at the bottom, so rows 16 to 25 run upward; each hand is two pixels
            // wide, straddling the centre.
            bool hourHand = (x == 15 || x == 16) && y >= 16 && y <= 25;          // up
            bool minuteHand = (y == 15 || y == 16) && x >= 16 && x <= 22;        // right
            tex.SetPixel(x, y, (ring || hourHand || minuteHand) ? Color.white : Color.clear);
        }
        tex.Apply();
        return tex;
    }
}
