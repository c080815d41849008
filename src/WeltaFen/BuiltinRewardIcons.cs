/*
 * Returns a sprite for a reward-icon key. The vanilla theme icon is preferred; otherwise a 96×96
 * gold line-art fallback is drawn once per key and cached. Keys are lowercased and null becomes
 * "gift". Shapes are built from the line and box helpers writing into one pixel array, which is
 * then uploaded to a texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaFen
{
    internal static class BuiltinRewardIcons
    {
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        internal static Sprite Get(string key)
        {
            key = (key ?? "gift").ToLowerInvariant();
            Sprite vanilla = VanillaRewardTheme.Icon(key);
            if (vanilla != null) return vanilla;
            if (Cache.TryGetValue(key, out Sprite sprite)) return sprite;
            var pixels = new Color[96 * 96];
            var gold = new Color(1f, 0.72f, 0.24f, 1f);
            Action<float, float, float, float> line = (x1, y1, x2, y2) =>
            {
                // Takes one sample per pixel along the longer axis, at least 1; for example x from
                // .2 to .8 gives 0.6×96 = 57 steps, 58 samples.
                int steps = Math.Max(1, (int)(Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1)) * 96f));
                for (int s = 0; s <= steps; s++)
                {
                    float t = (float)s / steps;
                    // Coordinates run from 0 to 1 and are scaled by 95, so 1.0 lands on the last
                    // pixel; each sample stamps a 5×5 square, skipping pixels outside the texture.
                    int cx = (int)((x1 + (x2 - x1) * t) * 95f), cy = (int)((y1 + (y2 - y1) * t) * 95f);
                    for (int oy = -2; oy <= 2; oy++) for (int ox = -2; ox <= 2; ox++)
                            if (cx + ox >= 0 && cx + ox < 96 && cy + oy >= 0 && cy + oy < 96) pixels[(cy + oy) * 96 + cx + ox] = gold;
                }
            };
            // Outlines a rectangle with its corner at (x, y), width w and height h, in the same
            // 0–1 units.
            Action<float, float, float, float> box = (x, y, w, h) =>
            {
                line(x, y, x + w, y); line(x + w, y, x + w, y + h); line(x + w, y + h, x, y + h); line(x, y + h, x, y);
            };
            // SetPixels fills from the bottom row, so larger y is higher in the icon; any key not
            // listed here, including the null default, gets the last shape.
            if (key == "daily") { box(.2f, .18f, .6f, .6f); line(.2f, .62f, .8f, .62f); line(.35f, .72f, .35f, .88f); line(.65f, .72f, .65f, .88f); line(.34f, .4f, .46f, .28f); line(.46f, .28f, .7f, .53f); }
            else if (key == "premium" || key == "legendary") { line(.2f, .66f, .29f, .29f); line(.29f, .29f, .71f, .29f); line(.71f, .29f, .8f, .66f); line(.2f, .66f, .37f, .5f); line(.37f, .5f, .5f, .8f); line(.5f, .8f, .63f, .5f); line(.63f, .5f, .8f, .66f); line(.3f, .2f, .7f, .2f); if (key == "legendary") { line(.5f, .95f, .5f, .87f); line(.1f, .8f, .17f, .75f); line(.83f, .75f, .9f, .8f); } }
            else if (key == "epic") { line(.5f, .86f, .18f, .57f); line(.18f, .57f, .5f, .14f); line(.5f, .14f, .82f, .57f); line(.82f, .57f, .5f, .86f); line(.18f, .57f, .82f, .57f); line(.5f, .86f, .37f, .57f); line(.37f, .57f, .5f, .14f); line(.5f, .86f, .63f, .57f); line(.63f, .57f, .5f, .14f); }
            else if (key == "admin") { line(.5f, .86f, .2f, .74f); line(.2f, .74f, .24f, .39f); line(.24f, .39f, .5f, .14f); line(.5f, .14f, .76f, .39f); line(.76f, .39f, .8f, .74f); line(.8f, .74f, .5f, .86f); line(.34f, .5f, .46f, .38f); line(.46f, .38f, .68f, .65f); }
            else if (key == "redeem") { box(.14f, .27f, .72f, .46f); line(.66f, .27f, .66f, .73f); line(.27f, .5f, .4f, .37f); line(.4f, .37f, .57f, .61f); }
            else if (key == "webhook") { line(.5f, .76f, .24f, .28f); line(.24f, .28f, .76f, .28f); line(.76f, .28f, .5f, .76f); box(.43f, .69f, .14f, .14f); box(.17f, .21f, .14f, .14f); box(.69f, .21f, .14f, .14f); }
            else { box(.22f, .18f, .56f, .42f); box(.16f, .6f, .68f, .13f); line(.5f, .18f, .5f, .73f); line(.5f, .73f, .31f, .89f); line(.31f, .89f, .23f, .8f); line(.23f, .8f, .5f, .73f); line(.5f, .73f, .69f, .89f); line(.69f, .89f, .77f, .8f); line(.77f, .8f, .5f, .73f); }
            // Undrawn pixels keep the default transparent colour; 96 pixels per unit makes the
            // sprite one unit wide.
            var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "Evtavel fallback " + key }; texture.SetPixels(pixels); texture.Apply(); sprite = Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 96); Cache[key] = sprite; return sprite;
        }
    }
}
