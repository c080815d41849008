/*
 * Keeps the six-tier auto-bonus configuration as JSON on disk and serves it to the UI, either as a
 * local preview or as the server's copy over routed RPCs. Read parses and validates the file and
 * stamps the model with a SHA-256 revision of the file text. Save uses that revision as a
 * compare-and-swap token and writes the file atomically under a lock. When connected, Reload and
 * SaveFromUi only send requests. The server's OnGet and OnSave answer through Reply, and the
 * client's OnReply validates the answer, replaces Snapshot and sets ServerSnapshot. Every outcome
 * is reported through Updated as a success flag and a message.
 */
using fastJSON;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WeltaFen
{
    internal static class AutoBonusConfig
    {
        internal sealed class Tier
        {
            public string Id = ""; public string ProductId = ""; public string Name = "";
            public int PurchaseSigils;
            public int RenewalSigils;
            public string FcwBadge = "";
        }
        internal sealed class Model
        {
            /// <summary>
            /// Uppercase hex SHA-256 (64 characters) of the file text, set by Read; it is blanked
            /// before writing, so the stored file never carries it.
            /// </summary>
            public string Revision = "";
            public string CurrencyPrefab = "EvtavelSigil";
            public List<Tier> Tiers = new List<Tier>();
        }
        /// <summary>
        /// The empty entry means no badge; Validate accepts FcwBadge only on an exact ordinal
        /// match, so a null badge fails.
        /// </summary>
        internal static readonly string[] BadgeNames = { "", "Gold Contributor", "Silver Subscriber", "Steel Supporter", "Bronze Alpha Tester" };
        /// <summary>
        /// Starts as the defaults and is replaced only by a successful Reload, SaveFromUi or
        /// validated server reply.
        /// </summary>
        internal static Model Snapshot = Defaults();
        static readonly object Gate = new object();
        /// <summary>
        /// True only after a validated server reply; cleared by local loads and saves and when the
        /// RPCs are registered.
        /// </summary>
        internal static bool ServerSnapshot;
        internal static Action<bool, string> Updated;
        internal static string ConfigPath => Path.Combine(EvtavelPaths.Editable, "AutoBonuses", "Tiers.json");
        internal static Model Defaults()
        {
            var m = new Model();
            // Produces tier_1 to tier_6 named "Tier 1" to "Tier 6", with empty product IDs, zero
            // amounts and no badge, which passes Validate.
            for (int i = 1; i <= 6; i++) m.Tiers.Add(new Tier { Id = "tier_" + i, Name = "Tier " + i });
            return m;
        }
        /// <summary>
        /// Returns null when valid, otherwise the first failing rule's message; tier order is
        /// fixed, so index 0 must be "tier_1" and index 5 "tier_6".
        /// </summary>
        internal static string Validate(Model m)
        {
            if (m == null || m.CurrencyPrefab != "EvtavelSigil") return "Only EvtavelSigil is allowed for Tip4Serv rewards.";
            if (m.Tiers == null || m.Tiers.Count != 6) return "Exactly six tiers are required.";
            var products = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < 6; i++)
            {
                var t = m.Tiers[i];
                if (t == null || t.Id != "tier_" + (i + 1)) return "Tier IDs and ordering cannot be changed.";
                if (string.IsNullOrWhiteSpace(t.Name) || t.Name.Length > 64 || t.Name.Any(c => char.IsControl(c) || c == '<' || c == '>')) return "Tier names must contain 1–64 plain-text characters.";
                if (t.PurchaseSigils < 0 || t.PurchaseSigils > 1000000 || t.RenewalSigils < 0 || t.RenewalSigils > 1000000) return "Sigil amounts must be between 0 and 1000000. Zero means not configured.";
                if (t.ProductId == null || t.ProductId.Length > 128 || t.ProductId.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-')) return "Invalid product ID. Use letters, digits, underscore or hyphen.";
                // Empty product IDs skip the duplicate check, so several tiers may stay unmapped.
                if (t.ProductId.Length > 0 && !products.Add(t.ProductId)) return "Each product ID must map to only one tier.";
                if (!BadgeNames.Contains(t.FcwBadge, StringComparer.Ordinal)) return "Choose an existing FCW Constellation badge or None.";
            }
            return null;
        }
        internal static Model Clone(Model model)
        {
            // A deep copy by JSON round trip, so the copy shares no Tier objects with the source.
            return JSON.ToObject<Model>(JSON.ToJSON(model));
        }
        internal static Model Read(string path)
        {
            // A missing file is read as the serialized defaults, so a first open yields a valid
            // model and a revision hashed from that default text.
            string text = File.Exists(path) ? File.ReadAllText(path) : JSON.ToJSON(Defaults());
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("Empty tier configuration; restore a backup.");
            var m = JSON.ToObject<Model>(text);
            string error = Validate(m);
            if (error != null) throw new InvalidDataException(error);
            // The hash covers the exact text, so even a whitespace-only edit to the file changes
            // the revision.
            using (var sha = SHA256.Create()) m.Revision = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            return m;
        }
        internal static Model Save(string path, Model model)
        {
            lock (Gate)
            {
                string error = Validate(model);
                if (error != null) throw new InvalidDataException(error);
                // The caller's revision must equal the hash of the current file (or of the default
                // text when no file exists); because Read throws on an invalid file, a corrupt
                // file also blocks saving.
                if (model.Revision != Read(path).Revision) throw new InvalidOperationException("Configuration changed. Reload before saving.");
                // Revision is a derived CAS token, not a user-editable field.
                // Persisting the client's submitted hash as configuration would
                // seed a false first-open conflict or overwrite a server change.
                Model unsigned = Clone(model);
                unsigned.Revision = "";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temp file first means the live file is never left half-written;
                // File.Replace keeps the previous version as .bak, and the first save just moves
                // the temp file into place.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JSON.ToNiceJSON(unsigned));
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
                // Reading back returns the model with a fresh revision for the new text, which the
                // caller needs for its next save.
                return Read(path);
            }
        }
        const string GetRpc = "CalsafenSR BonusConfig Get";
        const string SaveRpc = "CalsafenSR BonusConfig Save";
        const string ReplyRpc = "CalsafenSR BonusConfig Reply";

        internal static bool Connected => ZNet.instance?.GetServerPeer() != null;
        internal static void Reload()
        {
            // The result arrives later through OnReply; nothing is updated here.
            if (Connected) { ZRoutedRpc.instance?.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, GetRpc); return; }
            ServerSnapshot = false;
            try { Snapshot = Read(ConfigPath); Updated?.Invoke(true, "Local preview loaded. This is not server configuration."); }
            catch (Exception e) { Updated?.Invoke(false, e.Message); }
        }
        internal static void SaveFromUi(Model model)
        {
            // The model is sent with its Revision, so the server's compare-and-swap checks the
            // revision the client last saw.
            if (Connected) { ZRoutedRpc.instance?.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, SaveRpc, JSON.ToJSON(model)); return; }
            try { Snapshot = Save(ConfigPath, model); ServerSnapshot = false; Updated?.Invoke(true, "Local preview saved. Server settings are unchanged."); }
            catch (Exception e) { Updated?.Invoke(false, e.Message); }
        }
        static void Reply(long peer, bool ok, string message, Model model)
        {
            // A null model is sent as an empty payload.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, ok, message, model == null ? "" : JSON.ToJSON(model));
        }
        static void OnGet(long sender)
        {
            // Requests from unknown peers are dropped silently; reading needs no admin permission.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) == null) return;
            try { Reply(sender, true, "Server tier configuration loaded.", Read(ConfigPath)); }
            catch (Exception e) { Reply(sender, false, e.Message, null); }
        }
        static void OnSave(long sender, string raw)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Permission is checked through the sender's Steam ID before the payload is parsed.
            if (!SteamIdentity.TryGetSteamId64(ZNet.instance.GetPeer(sender), out string steam) || !SteamIdAccess.HasAdmin(steam))
            { Reply(sender, false, "Server administrator permission required.", null); return; }
            // The size limit is applied before deserialization.
            if (raw == null || raw.Length > 16384) { Reply(sender, false, "Configuration payload exceeds limit.", null); return; }
            try
            {
                // Save validates and checks the revision; any failure message goes back to the
                // sender.
                Model saved = Save(ConfigPath, JSON.ToObject<Model>(raw));
                Reply(sender, true, "Server tiers saved. Payment delivery is still not connected.", saved);
            }
            catch (Exception e) { Reply(sender, false, e.Message, null); }
        }
        static void OnReply(long sender, bool ok, string message, string raw)
        {
            var server = ZNet.instance?.GetServerPeer();
            // Replies from anyone other than the current server peer are ignored.
            if (server == null || server.m_uid != sender) return;
            if (ok)
            {
                // The payload is validated again on the client; an invalid one reports failure and
                // keeps the old Snapshot, while ok=false leaves Snapshot untouched.
                try { Model m = JSON.ToObject<Model>(raw); string error = Validate(m); if (error != null) throw new InvalidDataException(error); Snapshot = m; ServerSnapshot = true; }
                catch (Exception e) { Updated?.Invoke(false, e.Message); return; }
            }
            Updated?.Invoke(ok, message);
        }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Register
        {
            /// <summary>
            /// Runs after every ZNetScene.Awake and resets ServerSnapshot, so a previous session's
            /// server view is not shown as current.
            /// </summary>
            static void Postfix()
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register(GetRpc, OnGet);
                ZRoutedRpc.instance.Register<string>(SaveRpc, OnSave);
                ZRoutedRpc.instance.Register<bool, string, string>(ReplyRpc, OnReply);
                ServerSnapshot = false;
            }
        }
    }
}
