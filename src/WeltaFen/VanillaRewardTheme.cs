/*
 * Restyles the rewards UI toward the game's own look by borrowing already-loaded sprites and a
 * font by name, and loads tab icons from embedded PNG resources. Initialize searches only once.
 * StylePanel and StyleButton call it themselves, so callers need not. Panels are sorted by the
 * name passed in into shell, card, detail and input groups, and the group decides the sprite, tint
 * and outline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace WeltaFen
{
    internal static class VanillaRewardTheme
    {
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static Sprite wood;
        private static Sprite button;
        private static bool initialized;
        internal static Font BodyFont;

        internal static void Initialize()
        {
            // The flag is set before the search, so a failed lookup is never retried. Missing
            // assets stay null, and the styling methods then use plain colours or skip the sprite.
            if (initialized) return;
            initialized = true;
            Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            // An exact name match wins; only if none exists is the first sprite whose name starts
            // with "woodpanel" used.
            wood = sprites.FirstOrDefault(x => x.name.Equals("woodpanel", StringComparison.OrdinalIgnoreCase))
                   ?? sprites.FirstOrDefault(x => x.name.StartsWith("woodpanel", StringComparison.OrdinalIgnoreCase));
            button = sprites.FirstOrDefault(x => x.name.Equals("button", StringComparison.OrdinalIgnoreCase))
                     ?? sprites.FirstOrDefault(x => x.name.Equals("button_small", StringComparison.OrdinalIgnoreCase));
            BodyFont = Resources.FindObjectsOfTypeAll<Font>()
                .FirstOrDefault(x => x.name.IndexOf("AveriaSerifLibre", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static Sprite Icon(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // Aliases page keys to icon file names, for example "daily" becomes "campfire". The
            // comparisons are case-sensitive, so "Daily" passes through unchanged.
            key = key == "daily" ? "campfire" :
                  key == "premium" ? "crown" :
                  key == "kit_packs" ? "chest" :
                  key == "redeem" ? "scroll" :
                  key == "admin" ? "castle" :
                  key == "autobonuses" ? "runestone" :
                  key == "webhook" ? "banner" : key;
            Sprite existing;
            // The cache also stores null results, so a missing or undecodable resource is only
            // looked up once per key.
            if (Icons.TryGetValue(key, out existing)) return existing;
            Sprite sprite = null;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalsafenRewards.ReferenceUI." + key + ".png"))
            {
                if (stream != null)
                {
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // LoadImage replaces the initial 2x2 size with the decoded image's
                        // dimensions. When decoding fails, the texture is destroyed instead of
                        // being kept.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (ImageConversion.LoadImage(texture, memory.ToArray()))
                        {
                            texture.name = "Calsafen reference " + key;
                            // The sprite covers the whole texture, and its pivot is the centre.
                            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                        }
                        else
                        {
                            UnityEngine.Object.Destroy(texture);
                        }
                    }
                }
            }
            Icons[key] = sprite;
            return sprite;
        }

        internal static void StylePanel(Image image, string name)
        {
            Initialize();
            bool shell = name == "RewardsMainWindow" || name == "RewardsBackground" || name == "RewardsHeader";
            bool card = name.StartsWith("RewardCard_", StringComparison.Ordinal) ||
                        name.StartsWith("PackTile_", StringComparison.Ordinal) || name == "KitPackDetailsPanel";
            bool input = name.StartsWith("Input_", StringComparison.Ordinal) || name == "Redeem_CodeInput";
            // A detail panel needs both a matching name and a current alpha above 0.45, so more
            // transparent panels with the same prefixes keep their colour.
            bool detail = image.color.a > .45f && (name.StartsWith("Admin", StringComparison.Ordinal) ||
                name.StartsWith("Settings", StringComparison.Ordinal) || name.StartsWith("Redeem_", StringComparison.Ordinal) ||
                name.StartsWith("Code", StringComparison.Ordinal) || name.StartsWith("PackIdentity", StringComparison.Ordinal) ||
                name.StartsWith("PackRules", StringComparison.Ordinal) || name.StartsWith("PackPreview", StringComparison.Ordinal) ||
                name.StartsWith("PackRewards", StringComparison.Ordinal) || name.StartsWith("AddReward", StringComparison.Ordinal) ||
                name.StartsWith("Access", StringComparison.Ordinal) || name.StartsWith("Webhook", StringComparison.Ordinal) ||
                name.StartsWith("History", StringComparison.Ordinal) || name.StartsWith("DailyEditor", StringComparison.Ordinal) ||
                name.StartsWith("BonusTier", StringComparison.Ordinal) || name == "AutoBonusesInfo");
            if (shell)
            {
                if (wood != null) { image.sprite = wood; image.type = Image.Type.Sliced; image.color = Color.white; }
                else image.color = new Color(.16f, .105f, .068f, .98f);
            }
            // Order matters: the input colour is applied after the detail colour, and
            // RewardsLeftNavigation is tinted last of all.
            if (detail) image.color = new Color(.18f, .13f, .075f, .98f);
            if (input) image.color = new Color(.29f, .215f, .145f, 1f);
            if (shell || card || detail || input)
            {
                // An Outline the image already has is reused, and its colour and offset are reset.
                Outline outline = image.GetComponent<Outline>() ?? image.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(.67f, .45f, .17f, .75f);
                outline.effectDistance = new Vector2(1, -1);
            }
            if (name == "RewardsLeftNavigation")
                image.color = new Color(.045f, .031f, .023f, .96f);
        }

        internal static void StyleButton(Image image, Color original)
        {
            Initialize();
            if (button != null)
            {
                image.sprite = button;
                image.type = Image.Type.Sliced;
                // Lightens the original colour so the sprite shows through: each channel becomes
                // 0.72 + 0.28 × original, so red 0.5 gives 0.86. Alpha is kept as it was.
                image.color = new Color(.72f + original.r * .28f, .72f + original.g * .28f, .72f + original.b * .28f, original.a);
            }
            // The outline is added even when no button sprite was found, so plain-coloured buttons
            // get it too.
            Outline outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(.55f, .36f, .12f, .8f);
            outline.effectDistance = new Vector2(1, -1);
        }
    }
}
