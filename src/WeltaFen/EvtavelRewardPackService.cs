/*
 * Loads reward pack definitions from a JSON file into one shared static model, cleans each pack
 * up, and serves lookups and shop slots built from it. Load reads the configured path with
 * fastJSON, which may hold either a bare array of packs or an object with a Packs list. If that
 * yields no packs and the text looks like serialized anonymous types, Load tries RewardPacks.json
 * under the root instead and rewrites the configured file in a fixed layout. Normalize runs over
 * whatever was loaded and recomputes RewardCount. The static predicates are shared by Normalize,
 * the writer and the shop conversion, so all three read purchase type, cost and enabled state the
 * same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static WeltaFen.WeltaFen;

namespace WeltaFen
{
    internal static class EvtavelRewardPackService
    {
        internal sealed class FileModel { public List<Pack> Packs = new List<Pack>(); }
        /// <summary>
        /// Alias pairs (PackId/Id, Icon/RuneIcon, TokenCost/Cost/Price, OneTime/OneTimeOnly/Limit,
        /// Enabled/Disabled, Rewards/Items) let differently written files deserialize; Normalize
        /// and the helpers reduce them to one meaning.
        /// </summary>
        internal sealed class Pack { public string PackId = "", Id = "", Name = "", Description = "", Icon = "", RuneIcon = "", PurchaseType = "", Type = ""; public int TokenCost, Cost, Price, Limit; public bool Enabled = true, Disabled, OneTime, OneTimeOnly; public List<Item> Rewards = new List<Item>(), Items = new List<Item>(); }
        /// <summary>
        /// These defaults apply to fields absent from the JSON; Normalize later raises Quality to
        /// at least 1 and Amount and Variant to at least 0.
        /// </summary>
        internal sealed class Item { public string Prefab = "Wood"; public int Amount = 1, Quality = 1, Variant; }
        /// <summary>
        /// Load replaces this model wholesale rather than merging, so a reload drops packs that are
        /// no longer in the file.
        /// </summary>
        private static FileModel data = new FileModel();
        public static string LastError { get; private set; } = "";
        /// <summary>
        /// Counts only non-null rewards with a non-blank prefab and a positive amount, set at the
        /// end of Normalize.
        /// </summary>
        public static int RewardCount { get; private set; }
        public static string SourcePath { get; private set; } = "";
        public static IReadOnlyList<Pack> Packs => data.Packs;

        public static void Load()
        {
            // Reset before loading so an error or count from a previous load does not carry over.
            LastError = ""; RewardCount = 0; SourcePath = EvtavelPaths.RewardPacksPath;
            try
            {
                EvtavelPaths.EnsureFreshStructure();
                data = LoadFromPath(EvtavelPaths.RewardPacksPath, false);
                // The fallback runs only when the fresh file gave no packs and its text has both
                // "$types" and an anonymous-type marker but no "Packs" key.
                if ((data == null || data.Packs == null || data.Packs.Count == 0) && LooksLikeAnonymousFastJson(EvtavelPaths.RewardPacksPath))
                {
                    var legacyPath = Path.Combine(EvtavelPaths.Root, "RewardPacks.json");
                    if (File.Exists(legacyPath))
                    {
                        LogsModule.Log("[Rewards] Reward Packs fresh file contains no Packs data, trying legacy readable file: " + legacyPath);
                        var legacy = LoadFromPath(legacyPath, true);
                        if (legacy != null && legacy.Packs != null && legacy.Packs.Count > 0)
                        {
                            data = legacy;
                            // Normalizing before the save means the rewritten file holds cleaned
                            // values; SaveCanonical catches its own errors, so a failed write
                            // still leaves the legacy packs in memory.
                            Normalize();
                            SaveCanonical(EvtavelPaths.RewardPacksPath, data);
                            SourcePath = EvtavelPaths.RewardPacksPath;
                            LastError = "";
                            LogsModule.Log("[Rewards Data] RewardPacks repaired from legacy: true");
                        }
                    }
                }
                if (data == null) data = new FileModel();
            }
            catch (Exception ex)
            {
                // After any exception the service continues with an empty model, and the Normalize
                // call below still runs, setting RewardCount to 0.
                data = new FileModel();
                LastError = "Reward Packs configuration error.";
                LogsModule.Log("[Rewards UI ERROR] Page=KitPacks Section=Load Reason=" + ex);
            }
            Normalize();
            // An error recorded while reading (for example from the fresh file before a legacy
            // repair) is dropped if packs were loaded anyway.
            if (data.Packs.Count > 0) LastError = "";
            LogsModule.Log("[Rewards] Reward Packs Loaded: " + data.Packs.Count);
            LogsModule.Log("[Rewards] Reward Packs Rewards: " + RewardCount);
            LogsModule.Log("[Rewards] Reward Packs Path: " + SourcePath);
            // Set after logging and only when nothing more specific was recorded, so a
            // missing-file or parse error message is kept.
            if (data.Packs.Count == 0 && string.IsNullOrWhiteSpace(LastError)) LastError = "No valid Reward Packs found.";
        }

        /// <summary>
        /// optional decides whether a missing file counts as an error; parse failures always set
        /// LastError. Every path returns a model whose Packs list is non-null.
        /// </summary>
        private static FileModel LoadFromPath(string path, bool optional)
        {
            if (!File.Exists(path) || string.IsNullOrWhiteSpace(path))
            {
                if (!optional) LastError = "Reward Packs configuration is missing.";
                if (!optional) LogsModule.Log("[Rewards] Reward Packs missing: " + path);
                return new FileModel();
            }

            string text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text)) return new FileModel();

            string trimmed = text.TrimStart();
            try
            {
                // A leading "[" means the file is a bare list of packs, which is wrapped in a
                // FileModel.
                if (trimmed.StartsWith("["))
                {
                    var packs = fastJSON.JSON.ToObject<List<Pack>>(text) ?? new List<Pack>();
                    return new FileModel { Packs = packs };
                }
                var model = fastJSON.JSON.ToObject<FileModel>(text) ?? new FileModel();
                if (model.Packs == null) model.Packs = new List<Pack>();
                return model;
            }
            catch (Exception ex)
            {
                LastError = "Reward Packs configuration error.";
                LogsModule.Log("[Rewards UI ERROR] Page=KitPacks Section=Load Path=" + path + " Reason=" + ex.Message);
                return new FileModel();
            }
        }

        private static bool LooksLikeAnonymousFastJson(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                string text = File.ReadAllText(path);
                // All three checks must hold, so any file containing a "Packs" key is never
                // treated this way.
                return text.Contains("$types") && text.Contains("<>f__AnonymousType") && !text.Contains("\"Packs\"");
            }
            catch { return false; }
        }

        private static void Normalize()
        {
            if (data.Packs == null) data.Packs = new List<Pack>();
            foreach (var p in data.Packs)
            {
                if (p.Rewards == null) p.Rewards = new List<Item>();
                // Items is used only when Rewards is empty; the same list object is assigned, so
                // both fields then refer to it.
                if (p.Rewards.Count == 0 && p.Items != null && p.Items.Count > 0) p.Rewards = p.Items;
                if (p.Rewards == null) p.Rewards = new List<Item>();
                // PackId falls back to Id, then Name, then a 32-hex-digit GUID. That GUID is new
                // on every load unless the pack is written back.
                if (string.IsNullOrWhiteSpace(p.PackId)) p.PackId = !string.IsNullOrWhiteSpace(p.Id) ? p.Id : (!string.IsNullOrWhiteSpace(p.Name) ? p.Name : Guid.NewGuid().ToString("N"));
                if (string.IsNullOrWhiteSpace(p.Name)) p.Name = p.PackId;
                // Icon and RuneIcon fill each other, and both stay blank if both were blank.
                if (string.IsNullOrWhiteSpace(p.RuneIcon)) p.RuneIcon = p.Icon;
                if (string.IsNullOrWhiteSpace(p.Icon)) p.Icon = p.RuneIcon;
                // Only fills a blank PurchaseType; the next lines recompute it from IsOneTime
                // anyway, so a written "OneTime" also counts. A SPECIAL purchase type is kept.
                if (string.IsNullOrWhiteSpace(p.PurchaseType)) p.PurchaseType = (p.OneTime || p.OneTimeOnly || p.Limit == 1) ? "OneTime" : "Repeatable";
                // IsOneTime reads OneTime, OneTimeOnly, Limit == 1 and PurchaseType, so setting
                // both flags here pins the result for later calls.
                p.OneTime = IsOneTime(p);
                p.OneTimeOnly = p.OneTime;
                if (!IsSpecial(p)) p.PurchaseType = p.OneTime ? "OneTime" : "Repeatable";
                // For example, a pack with only Limit 1 becomes one-time and keeps Limit 1, while
                // a repeatable pack with Limit -3 gets 0.
                p.Limit = p.OneTime ? 1 : Math.Max(0, p.Limit);
                foreach (var r in p.Rewards)
                {
                    // Null entries stay in the list; the writer emits them as an empty prefab with
                    // amount 0.
                    if (r == null) continue;
                    r.Prefab = (r.Prefab ?? "").Trim();
                    if (r.Amount < 0) r.Amount = 0;
                    if (r.Quality <= 0) r.Quality = 1;
                    if (r.Variant < 0) r.Variant = 0;
                }
            }
            RewardCount = data.Packs.Sum(p => p.Rewards == null ? 0 : p.Rewards.Count(r => r != null && !string.IsNullOrWhiteSpace(r.Prefab) && r.Amount > 0));
        }

        /// <summary>
        /// Writes the JSON by hand in a fixed field order. Id, Cost, Price, Items and Disabled are
        /// not written; their meaning is folded into PackId, TokenCost, Rewards and Enabled.
        /// model.Packs must be non-null.
        /// </summary>
        private static void SaveCanonical(string path, FileModel model)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || model == null) return;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

                var lines = new List<string>();
                lines.Add("{");
                lines.Add("  \"Packs\": [");
                for (int pi = 0; pi < model.Packs.Count; pi++)
                {
                    var p = model.Packs[pi];
                    lines.Add("    {");
                    lines.Add("      \"PackId\": \"" + JsonEscape(p.PackId) + "\",");
                    lines.Add("      \"Name\": \"" + JsonEscape(p.Name) + "\",");
                    lines.Add("      \"Description\": \"" + JsonEscape(p.Description) + "\",");
                    lines.Add("      \"Icon\": \"" + JsonEscape(string.IsNullOrWhiteSpace(p.RuneIcon) ? p.Icon : p.RuneIcon) + "\",");
                    lines.Add("      \"RuneIcon\": \"" + JsonEscape(string.IsNullOrWhiteSpace(p.RuneIcon) ? p.Icon : p.RuneIcon) + "\",");
                    // SPECIAL takes precedence, so a special one-time pack is saved as SPECIAL,
                    // while its OneTime flags below still say true.
                    lines.Add("      \"PurchaseType\": \"" + (IsSpecial(p) ? "SPECIAL" : IsOneTime(p) ? "OneTime" : "Repeatable") + "\",");
                    if (!string.IsNullOrWhiteSpace(p.Type)) lines.Add("      \"Type\": \"" + JsonEscape(p.Type) + "\",");
                    lines.Add("      \"TokenCost\": " + CostOf(p) + ",");
                    lines.Add("      \"Enabled\": " + (IsEnabled(p) ? "true" : "false") + ",");
                    lines.Add("      \"OneTime\": " + (IsOneTime(p) ? "true" : "false") + ",");
                    lines.Add("      \"OneTimeOnly\": " + (IsOneTime(p) ? "true" : "false") + ",");
                    lines.Add("      \"Limit\": " + (IsOneTime(p) ? 1 : Math.Max(0, p.Limit)) + ",");
                    lines.Add("      \"Rewards\": [");
                    var rewards = p.Rewards ?? new List<Item>();
                    for (int ri = 0; ri < rewards.Count; ri++)
                    {
                        var r = rewards[ri];
                        var rewardLine = "        { \"Prefab\": \"" + JsonEscape(r == null ? "" : r.Prefab) + "\", \"Amount\": " + (r == null ? 0 : r.Amount) + ", \"Quality\": " + (r == null ? 1 : r.Quality) + ", \"Variant\": " + (r == null ? 0 : r.Variant) + " }";
                        // A comma goes after every entry except the last, keeping the array valid
                        // JSON.
                        if (ri < rewards.Count - 1) rewardLine += ",";
                        lines.Add(rewardLine);
                    }
                    lines.Add("      ]");
                    var packLine = "    }";
                    if (pi < model.Packs.Count - 1) packLine += ",";
                    lines.Add(packLine);
                }
                lines.Add("  ]");
                lines.Add("}");
                File.WriteAllText(path, string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                LogsModule.Log("[Rewards Data] RewardPacks canonical save failed: " + ex.Message);
            }
        }

        private static string JsonEscape(string value)
        {
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again. CR is removed and LF becomes a space.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }

        /// <summary>
        /// Any one of these signals is enough, and the string comparisons ignore case, so
        /// "one-time" also counts.
        /// </summary>
        public static bool IsOneTime(Pack p) { return p != null && (p.OneTime || p.OneTimeOnly || p.Limit == 1 || string.Equals(p.PurchaseType, "OneTime", StringComparison.OrdinalIgnoreCase) || string.Equals(p.PurchaseType, "One-Time", StringComparison.OrdinalIgnoreCase)); }
        public static bool IsSpecial(Pack p) { return p != null && (string.Equals(p.Type, "SPECIAL", StringComparison.OrdinalIgnoreCase) || string.Equals(p.PurchaseType, "SPECIAL", StringComparison.OrdinalIgnoreCase)); }
        public static string PurchaseLabel(Pack p) { return IsSpecial(p) ? "SPECIAL" : (IsOneTime(p) ? "ONE-TIME" : "REPEATABLE"); }
        public static string RuneKey(Pack p) { return p == null ? "" : (string.IsNullOrWhiteSpace(p.RuneIcon) ? (p.Icon ?? "").Trim() : p.RuneIcon.Trim()); }
        /// <summary>
        /// Takes the first positive value among TokenCost, Cost and Price. For example, TokenCost
        /// 0, Cost 5 and Price 9 give 5; if none is positive the result is 0.
        /// </summary>
        public static int CostOf(Pack p) { return p == null ? 0 : (p.TokenCost > 0 ? p.TokenCost : (p.Cost > 0 ? p.Cost : Math.Max(0, p.Price))); }
        public static bool IsEnabled(Pack p) { return p != null && p.Enabled && !p.Disabled; }
        /// <summary>
        /// Matches PackId, Id or Name ignoring case and returns the first match in list order, or
        /// null if none matches.
        /// </summary>
        public static Pack Find(string id) { if (data == null || data.Packs == null) Load(); return data.Packs.FirstOrDefault(p => string.Equals(p.PackId, id, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, id, StringComparison.OrdinalIgnoreCase)); }
        public static ShopData.ShopSlot ToShopSlot(string id)
        {
            var p = Find(id);
            // Returns null for a missing or disabled pack, and below also when no reward has a
            // prefab and a positive amount, so callers must handle null.
            if (!IsEnabled(p)) return null;
            var s = new ShopData.ShopSlot { Name = p.PackId, Cost = CostOf(p), OneTime = IsOneTime(p), Color = IsOneTime(p) ? "#3a2608" : "#082b32" };
            s.Items = new List<ShopData.ShopSlot.ShopItem>();
            foreach (var r in p.Rewards ?? new List<Item>()) if (r != null && !string.IsNullOrWhiteSpace(r.Prefab) && r.Amount > 0) s.Items.Add(new ShopData.ShopSlot.ShopItem { Prefab = r.Prefab.Trim(), Amount = r.Amount });
            return s.Items.Count > 0 ? s : null;
        }
    }
}
