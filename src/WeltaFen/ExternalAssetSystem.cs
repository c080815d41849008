/*
 * Turns PNG files in a user assets folder into Unity sprites that replace built-in art, and hands
 * back the caller's fallback sprite when a file is missing or can't be decoded. Every public
 * getter first calls Init. On its first run, Init creates the folder tree, writes a readme if
 * there is none, and preloads every known file name. A getter maps its key to a file name, then
 * GetSpriteFromFolder looks in the shared sprite cache, checks the disk, decodes the file through
 * LoadSprite and caches only successful loads. Reload destroys the cached textures and clears all
 * caches and log records before running the startup steps again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeltaFen
{
    internal static class ExternalAssetSystem
    {
        /// <summary>
        /// Holds sprites under two kinds of key: folder entries such as "icons/daily" and GetSprite
        /// entries keyed by the normalized key alone. Because the dictionary is shared, a GetSprite
        /// key like "icons/daily" returns the folder entry.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps each decoded texture so that ClearCaches can destroy it. Sprites only point at
        /// these textures.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Remembers prefix+value strings that were already logged, so repeated misses on every
        /// getter call print only once until Reload.
        /// </summary>
        private static readonly HashSet<string> LoggedStatus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> LoggedInvalid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The empty entry makes EnsureFolders create RootPath itself as well as the subfolders.
        /// </summary>
        private static readonly string[] Directories = { string.Empty, "Icons", "Backgrounds", "Frames", "Buttons", "Logos", "Decorations" };
        /// <summary>
        /// Base names that LoadAllKnown preloads, one list per subfolder. Each name gets ".png"
        /// appended.
        /// </summary>
        private static readonly string[] NavigationIcons = { "daily", "premium", "epic", "legendary", "kit_packs", "redeem", "admin", "webhook" };
        private static readonly string[] Backgrounds = { "store", "daily", "premium", "epic", "legendary", "kit_packs", "redeem", "admin", "webhook" };
        private static readonly string[] Frames = { "default", "window", "panel", "slot", "tooltip" };
        private static readonly string[] Buttons = { "button", "button_hover", "button_pressed", "button_disabled" };
        private static readonly string[] Logos = { "logo" };
        private static readonly string[] Decorations = { "raven" };
        private static bool initialized;

        public static string RootPath
        {
            get { return EvtavelPaths.AssetsRoot; }
        }

        public static void Init()
        {
            // The flag is set before the setup steps run, so later calls return at once even while
            // those steps are still in progress.
            if (initialized)
            {
                return;
            }

            initialized = true;
            EnsureFolders();
            EnsureReadme();
            LoadAllKnown();
            Log("Custom Themes & Assets initialized: " + RootPath);
        }

        public static void Reload()
        {
            // Textures must be destroyed and the caches emptied first. Otherwise LoadAllKnown
            // would return the old cached sprites instead of reading the replaced files.
            ClearCaches();
            EnsureFolders();
            EnsureReadme();
            LoadAllKnown();
            Log("Custom Themes & Assets reloaded.");
        }

        public static Sprite GetIcon(string key, Sprite internalFallback)
        {
            Init();
            // Only known navigation keys map to a file. For example "store", "kit_packs" and "kit
            // packs" all resolve to kit_packs.png. Any other key skips the disk and uses the
            // fallback.
            string fileName = NavigationIconFileName(key);

            if (!string.IsNullOrEmpty(fileName))
            {
                // This returns null only when internalFallback is null and the file is missing or
                // can't be decoded.
                Sprite external = GetSpriteFromFolder("Icons", fileName, "custom icon", internalFallback, true);
                if (external != null)
                {
                    return external;
                }
            }

            // With no internal sprite, Icons/placeholder.png is tried without logging. The result
            // is null if that file is also absent.
            return internalFallback ?? GetPlaceholder(internalFallback);
        }

        public static Sprite GetBackground(string pageKey, Sprite embeddedFallback)
        {
            Init();
            // Unknown page keys still produce a file name, for example "shop" becomes "shop.png",
            // so pages with any name can get custom backgrounds.
            string fileName = PageFileName(pageKey);
            if (string.IsNullOrEmpty(fileName))
            {
                return embeddedFallback;
            }

            return GetSpriteFromFolder("Backgrounds", fileName, "custom background", embeddedFallback, true) ?? embeddedFallback;
        }

        public static Sprite GetFrame(string key, Sprite embeddedFallback)
        {
            Init();
            // A null or blank key falls back to default.png. Otherwise the key is normalized, so
            // "Button Hover" becomes "button_hover.png".
            string fileName = FileNameOrDefault(key, "default.png");
            return GetSpriteFromFolder("Frames", fileName, "custom frame", embeddedFallback, true) ?? embeddedFallback;
        }

        public static Sprite GetButton(string key, Sprite embeddedFallback)
        {
            Init();
            string fileName = FileNameOrDefault(key, "button.png");
            return GetSpriteFromFolder("Buttons", fileName, "custom button", embeddedFallback, true) ?? embeddedFallback;
        }

        public static Sprite GetLogo(string key, Sprite embeddedFallback)
        {
            Init();
            string fileName = FileNameOrDefault(key, "logo.png");
            return GetSpriteFromFolder("Logos", fileName, "custom logo", embeddedFallback, true) ?? embeddedFallback;
        }

        public static Sprite GetDecoration(string key, Sprite embeddedFallback)
        {
            Init();
            string fileName = FileNameOrDefault(key, "raven.png");
            return GetSpriteFromFolder("Decorations", fileName, "custom decoration", embeddedFallback, true) ?? embeddedFallback;
        }

        /// <summary>
        /// Looks for a file by bare key across several folders. It returns null rather than a
        /// fallback when nothing is found.
        /// </summary>
        public static Sprite GetSprite(string key)
        {
            Init();
            string normalized = NormalizeKey(key);

            Sprite cached;
            if (SpriteCache.TryGetValue(normalized, out cached))
            {
                return cached;
            }

            string path = ResolveLegacyPath(normalized);
            // Misses are not cached, so each call with an unknown key checks the disk again. Only
            // the log line is deduplicated.
            if (string.IsNullOrEmpty(path))
            {
                LogStatus("Using embedded fallback:", normalized + ".png");
                return null;
            }

            Sprite sprite = LoadSprite(path, normalized);
            if (sprite != null)
            {
                SpriteCache[normalized] = sprite;
            }

            return sprite;
        }

        /// <summary>
        /// Gets the result from the cache first, then from disk. Only successful decodes are
        /// cached, so a file added later is picked up on the next call. Nothing is logged when
        /// logFallback is false.
        /// </summary>
        private static Sprite GetSpriteFromFolder(string folder, string fileName, string label, Sprite embeddedFallback, bool logFallback)
        {
            string normalized = NormalizeFileName(fileName);
            // The key drops the extension and the case. For example ("Icons", "Daily.PNG") gives
            // "icons/daily", which matches the key built from "daily.png".
            string cacheKey = folder.ToLowerInvariant() + "/" + Path.GetFileNameWithoutExtension(normalized).ToLowerInvariant();

            Sprite cached;
            if (SpriteCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            string path = Path.Combine(RootPath, folder, normalized);
            if (!File.Exists(path))
            {
                if (logFallback)
                {
                    // The fallback message is logged once per file name. Several folders share the
                    // message, so the same name in two folders logs only the first time.
                    LogStatus("Using embedded fallback:", normalized);
                }
                return embeddedFallback;
            }

            Sprite sprite = LoadSprite(path, cacheKey);
            if (sprite == null)
            {
                if (logFallback)
                {
                    LogStatus("Using embedded fallback:", normalized);
                }
                return embeddedFallback;
            }

            SpriteCache[cacheKey] = sprite;
            // The "Loaded" line prints only on the first load of each file. After that, calls
            // return from the cache above.
            LogStatus("Loaded " + label + ":", normalized);
            return sprite;
        }

        private static Sprite GetPlaceholder(Sprite fallback)
        {
            // The missing-file log is turned off so that a missing placeholder stays silent. The
            // literal name goes through NormalizeFileName unchanged.
            return GetSpriteFromFolder("Icons", "placeholder.png", "custom icon", null, false) ?? fallback;
        }

        /// <summary>
        /// Warms the sprite cache at start-up so later getter calls seldom touch the disk. The
        /// results are thrown away, and the null fallback only serves to detect a miss.
        /// </summary>
        private static void LoadAllKnown()
        {
            foreach (string key in NavigationIcons)
            {
                GetSpriteFromFolder("Icons", key + ".png", "custom icon", null, true);
            }

            foreach (string key in Backgrounds)
            {
                GetSpriteFromFolder("Backgrounds", key + ".png", "custom background", null, true);
            }

            foreach (string key in Frames)
            {
                GetSpriteFromFolder("Frames", key + ".png", "custom frame", null, true);
            }

            foreach (string key in Buttons)
            {
                GetSpriteFromFolder("Buttons", key + ".png", "custom button", null, true);
            }

            foreach (string key in Logos)
            {
                GetSpriteFromFolder("Logos", key + ".png", "custom logo", null, true);
            }

            foreach (string key in Decorations)
            {
                GetSpriteFromFolder("Decorations", key + ".png", "custom decoration", null, true);
            }
        }

        private static void EnsureFolders()
        {
            foreach (string folder in Directories)
            {
                // CreateDirectory does nothing when the folder already exists, so this step can
                // run on every Reload.
                Directory.CreateDirectory(Path.Combine(RootPath, folder.Replace('/', Path.DirectorySeparatorChar)));
            }
        }

        private static void EnsureReadme()
        {
            string readme = Path.Combine(RootPath, "README.txt");
            // An existing readme is never overwritten, so the user's own edits to it are kept.
            if (File.Exists(readme))
            {
                return;
            }

            File.WriteAllText(readme, BuildReadme());
        }

        private static string BuildReadme()
        {
            return string.Join(Environment.NewLine, new[]
            {
                "WeltaFen",
                "",
                "Custom Themes & Assets",
                "",
                "This folder allows you to customize the appearance of the mod without rebuilding the DLL.",
                "",
                "Supported folders:",
                "",
                "Icons",
                "Backgrounds",
                "Frames",
                "Buttons",
                "Logos",
                "Decorations",
                "",
                "Replace PNG files with your own artwork.",
                "",
                "If an external asset is missing, the mod automatically falls back to the built-in version.",
                "",
                "Recommended format:",
                "",
                "PNG",
                "Transparent background",
                "Power-of-two resolutions when possible.",
                "",
                "Restart the game after replacing assets.",
                ""
            });
        }

        private static Sprite LoadSprite(string path, string key)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The 2x2 size is only a starting value. LoadImage resizes the texture to the
                // decoded image, and it returns false for data it can't decode as an image.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(data))
                {
                    LogInvalid(path);
                    // A failed decode destroys the texture here because it never reaches
                    // TextureCache, where ClearCaches would find it.
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                // A key like "icons/daily" becomes "EvtavelTheme_icons_daily". The '/' is replaced
                // in the texture name only.
                texture.name = "EvtavelTheme_" + key.Replace('/', '_');
                TextureCache[key] = texture;
                // The sprite covers the whole texture and has a centred pivot.
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception ex)
            {
                // Read errors are caught here and reported with the exception type name. The
                // caller gets null and uses its fallback.
                LogInvalid(path + " (" + ex.GetType().Name + ")");
                return null;
            }
        }

        private static string NavigationIconFileName(string key)
        {
            // NormalizeKey runs first, so aliases such as "player/daily" or "Evtavel_Store" reach
            // these cases as "daily" or "store".
            switch (NormalizeKey(key))
            {
                case "daily":
                    return "daily.png";
                case "premium":
                    return "premium.png";
                case "epic":
                    return "epic.png";
                case "legendary":
                    return "legendary.png";
                case "store":
                case "kit_packs":
                case "kit packs":
                    return "kit_packs.png";
                case "redeem":
                    return "redeem.png";
                case "admin":
                    return "admin.png";
                case "webhook":
                    return "webhook.png";
                default:
                    return null;
            }
        }

        private static string PageFileName(string key)
        {
            string normalized = NormalizeKey(key);
            switch (normalized)
            {
                case "store":
                    return "store.png";
                case "daily":
                    return "daily.png";
                case "premium":
                    return "premium.png";
                case "epic":
                    return "epic.png";
                case "legendary":
                    return "legendary.png";
                case "kit_packs":
                case "kit packs":
                    return "kit_packs.png";
                case "redeem":
                    return "redeem.png";
                case "admin":
                    return "admin.png";
                case "webhook":
                    return "webhook.png";
                default:
                    return normalized + ".png";
            }
        }

        /// <summary>
        /// NormalizeKey and NormalizeFileName run in turn. For example "Admin/Admin" becomes the
        /// alias "admin" and then "admin.png".
        /// </summary>
        private static string FileNameOrDefault(string key, string fallback)
        {
            string normalized = NormalizeKey(key);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return fallback;
            }

            return NormalizeFileName(normalized);
        }

        private static string NormalizeFileName(string fileName)
        {
            // Backslashes become '/' and only the last path segment is kept. For example
            // "Frames\Window" becomes "Window", which later becomes "window.png".
            string safe = Path.GetFileName((fileName ?? string.Empty).Trim().Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(safe))
            {
                // A name that is blank after trimming becomes placeholder.png instead of an empty
                // file name.
                safe = "placeholder.png";
            }

            if (!safe.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                safe += ".png";
            }

            return safe.ToLowerInvariant();
        }

        private static string ResolveLegacyPath(string normalized)
        {
            // The folders are checked in order and the first existing file wins. For example
            // "shield" finds Icons/shield.png before Decorations/shield.png.
            string[] folders =
            {
                "Icons", "Backgrounds", "Frames", "Buttons", "Decorations", "Logos",
                Path.Combine("Icons", "Player"),
                Path.Combine("Icons", "Admin"),
                Path.Combine("Icons", "Utility"),
                Path.Combine("Icons", "Rewards"),
                Path.Combine("Icons", "Placeholder")
            };

            foreach (string folder in folders)
            {
                string path = Path.Combine(RootPath, folder, normalized + ".png");
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // As a last step, any '/' in the key is treated as a subfolder of RootPath. For
            // example "player/shield" checks RootPath/player/shield.png.
            string exactPath = Path.Combine(RootPath, normalized.Replace('/', Path.DirectorySeparatorChar) + ".png");
            return File.Exists(exactPath) ? exactPath : null;
        }

        private static string NormalizeKey(string key)
        {
            // Spaces become underscores here, so keys with spaces reach the cases below in
            // underscore form. For example "Player\Daily" becomes "player/daily", which maps to
            // "daily".
            string normalized = (key ?? string.Empty).Trim().Replace("\\", "/").Replace(" ", "_").ToLowerInvariant();
            switch (normalized)
            {
                case "evtavel_store":
                    return "store";
                case "reward_packs":
                    return "kit_packs";
                case "player/store":
                    return "store";
                case "player/daily":
                    return "daily";
                case "player/premium":
                    return "premium";
                case "player/epic":
                    return "epic";
                case "player/legendary":
                    return "legendary";
                case "player/redeem":
                    return "redeem";
                case "admin/admin":
                    return "admin";
                case "admin/webhook":
                    return "webhook";
                case "placeholder/placeholder":
                    return "placeholder";
                default:
                    return normalized;
            }
        }

        private static void ClearCaches()
        {
            foreach (Texture2D texture in TextureCache.Values)
            {
                // Unity's overloaded null check also skips textures that were already destroyed
                // elsewhere.
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            TextureCache.Clear();
            SpriteCache.Clear();
            // Clearing the log records lets status and failure messages print again after a
            // reload.
            LoggedStatus.Clear();
            LoggedInvalid.Clear();
        }

        private static void LogStatus(string prefix, string value)
        {
            // The dedup key joins prefix and value, but the printed message puts them on separate
            // lines.
            string key = prefix + value;
            if (LoggedStatus.Add(key))
            {
                Log(prefix + Environment.NewLine + value);
            }
        }

        private static void LogInvalid(string path)
        {
            // The dedup key is the full text passed in, so the same path with different exception
            // names logs once for each name.
            if (LoggedInvalid.Add(path))
            {
                Log("Custom Themes & Assets PNG could not be loaded: " + path + ". Using embedded fallback.");
            }
        }

        private static void Log(string message)
        {
            // MonoBehaviour.print writes to Unity's debug log, with every message tagged by a
            // fixed prefix.
            MonoBehaviour.print("[Evtavel ServerRewards] " + message);
        }
    }
}
