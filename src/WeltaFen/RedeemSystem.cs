/*
 * Runs a redeem-code feature: a player page where a code is typed, and a server-side check that
 * hands out item rewards. A request goes from ClientRequestRedeem to the server.
 * OnRedeemRequestServer checks the code against codes loaded from JSON, records an in-flight entry
 * and sends a grant package. OnGrantClient adds the items and answers with an ack, and
 * OnRedeemAckServer then counts the use, appends a claim, saves both files and sends the result
 * that OnRedeemResultClient shows. Init must run before RegisterRpcHandlers because it sets the
 * file paths. codesData, claimsData and inFlight are shared server state, changed only inside
 * fileLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace WeltaFen
{
    /// <summary>
    /// Static holder for all redeem state: file paths, the loaded code and claim data, pending
    /// grants, RPC registration flags and the widgets of the last rendered page.
    /// </summary>
    internal static class RedeemSystem
    {
        /// <summary>
        /// Root object of the codes JSON file; fastJSON fills it when the file is read and writes
        /// it back out on save.
        /// </summary>
        public sealed class RedeemCodesData
        {
            public List<RedeemCode> Codes = new List<RedeemCode>();
        }

        /// <summary>
        /// One redeemable code with its limits, who may use it, who has used it, and the items it
        /// grants.
        /// </summary>
        public sealed class RedeemCode
        {
            public string Code = string.Empty;
            public bool Disabled;
            /// <summary>
            /// Global use limit; zero or a negative value skips the limit check entirely, so the
            /// code has no global cap.
            /// </summary>
            public int MaxUses = 1;
            /// <summary>
            /// Parsed as UTC when it has no zone; an empty or unparseable value means the code
            /// never expires.
            /// </summary>
            public string ExpirationUtc = string.Empty;
            /// <summary>
            /// When true, a SteamID already in ClaimedSteamIDs is refused a second time.
            /// </summary>
            public bool OneTimePerSteamID = true;
            /// <summary>
            /// An empty list lets any player redeem; otherwise the requester's id must match an
            /// entry, ignoring case.
            /// </summary>
            public List<string> AllowedSteamIDs = new List<string>();
            /// <summary>
            /// Filled only after a confirmed delivery, and each id is added at most once.
            /// </summary>
            public List<string> ClaimedSteamIDs = new List<string>();
            public List<RedeemReward> Rewards = new List<RedeemReward>();
            /// <summary>
            /// Counts confirmed redemptions; it rises once per successful ack, even when
            /// OneTimePerSteamID is false and the same player claims again.
            /// </summary>
            public int Used;
        }

        /// <summary>
        /// One item grant; Quality is raised to at least 1 and Variant to at least 0 when the item
        /// is built.
        /// </summary>
        public sealed class RedeemReward
        {
            public string Prefab = string.Empty;
            public int Amount = 1;
            public int Quality = 1;
            public int Variant;
        }

        /// <summary>
        /// Root object of the claim log file, which is only ever appended to.
        /// </summary>
        public sealed class RedeemClaimsData
        {
            public List<RedeemClaim> Claims = new List<RedeemClaim>();
        }

        public sealed class RedeemClaim
        {
            public string Code = string.Empty;
            public string SteamID = string.Empty;
            public string PlayerName = string.Empty;
            public string DateUtc = string.Empty;
            public string Result = string.Empty;
        }

        /// <summary>
        /// A grant sent to a client whose ack has not arrived yet, keyed by ClaimKey; it expires 60
        /// seconds after creation.
        /// </summary>
        private sealed class InFlightRedeem
        {
            public long Sender;
            public DateTime ExpiresUtc;
            public string Code = string.Empty;
            public string SteamID = string.Empty;
            public string PlayerName = string.Empty;
        }

        /// <summary>
        /// Route names shared by client and server; both sides must use identical strings for the
        /// routed calls to meet.
        /// </summary>
        private const string RpcRequest = "Evtavel_SR Redeem Request";
        private const string RpcGrant = "Evtavel_SR Redeem Grant";
        private const string RpcAck = "Evtavel_SR Redeem Ack";
        private const string RpcResult = "Evtavel_SR Redeem Result";

        private static string dataFolder;
        private static string codesPath;
        private static string claimsPath;
        /// <summary>
        /// Serialises request and ack handling so that checks, in-flight entries and file writes on
        /// the shared data cannot interleave.
        /// </summary>
        private static readonly object fileLock = new object();
        /// <summary>
        /// Keys come from ClaimKey, so one code and player pair can have only one pending grant;
        /// the comparer also ignores case.
        /// </summary>
        private static readonly Dictionary<string, InFlightRedeem> inFlight = new Dictionary<string, InFlightRedeem>(StringComparer.OrdinalIgnoreCase);
        private static RedeemCodesData codesData = new RedeemCodesData();
        private static RedeemClaimsData claimsData = new RedeemClaimsData();
        /// <summary>
        /// Tracks which handlers are on registeredRpc, so repeated calls do not register a route
        /// twice.
        /// </summary>
        private static bool requestRegistered;
        private static bool grantRegistered;
        private static bool ackRegistered;
        private static bool resultRegistered;
        private static ZRoutedRpc registeredRpc;
        /// <summary>
        /// Widgets of the most recently rendered page; result callbacks update them, and they are
        /// replaced on each render.
        /// </summary>
        private static InputField codeInput;
        private static Text statusText;
        private static Button redeemButton;

        internal static string CodesPath { get { return codesPath; } }
        internal static string ClaimsPath { get { return claimsPath; } }

        /// <summary>
        /// Resolves the folder and file paths once; every file operation below depends on these
        /// being set.
        /// </summary>
        internal static void Init(BaseUnityPlugin plugin)
        {
            EvtavelPaths.EnsureFreshStructure();
            dataFolder = EvtavelPaths.EditableRedeem;
            codesPath = EvtavelPaths.RedeemCodesPath;
            claimsPath = EvtavelPaths.RedeemClaimsPath;
        }

        /// <summary>
        /// Safe to call repeatedly: it registers only the handlers still missing on the current
        /// routed RPC instance. The request and ack handlers are added only on the server. Grant
        /// and result handlers are added everywhere, so a host that is also a player receives them.
        /// </summary>
        internal static void RegisterRpcHandlers()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;
            // Each new session brings a new routed RPC instance, which needs the handlers again.
            if (rpc != registeredRpc)
            {
                // Resetting all flags makes the code below register every handler on the new
                // instance.
                requestRegistered = grantRegistered = ackRegistered = resultRegistered = false;
                registeredRpc = rpc;
            }

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Loads the codes and claims from disk before any request can arrive on this
                // server.
                EnsureServerFilesLoaded();
                if (!requestRegistered)
                {
                    rpc.Register<string>(RpcRequest, OnRedeemRequestServer);
                    requestRegistered = true;
                }
                if (!ackRegistered)
                {
                    rpc.Register<string, bool>(RpcAck, OnRedeemAckServer);
                    ackRegistered = true;
                }
            }

            if (!grantRegistered)
            {
                rpc.Register<ZPackage>(RpcGrant, OnGrantClient);
                grantRegistered = true;
            }
            if (!resultRegistered)
            {
                rpc.Register<bool, string>(RpcResult, OnRedeemResultClient);
                resultRegistered = true;
            }
        }

        /// <summary>
        /// Rebuilds the redeem page from scratch under root and stores the new input, button and
        /// status widgets in the static fields.
        /// </summary>
        internal static void RenderPlayerPage(GameObject root, Text header)
        {
            if (root == null)
                return;

            // Removes earlier children so that re-rendering does not stack a second copy of the
            // page.
            Clear(root.transform);
            var pageRect = root.GetComponent<RectTransform>();

            // Layout and fitter components are disabled because every element below is positioned
            // by hand with centre anchors.
            var layout = root.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
                layout.enabled = false;

            var fitter = root.GetComponent<ContentSizeFitter>();
            if (fitter != null)
                fitter.enabled = false;

            // Uses the header's font when there is one, otherwise Unity's built-in Arial.
            var font = header != null ? header.font : Resources.GetBuiltinResource<Font>("Arial.ttf");

            // Content is laid out in a fixed 1320x360 area and uniformly scaled
            // down only when the page is too narrow.
            float scale = pageRect != null && pageRect.rect.width > 0f
                ? Mathf.Min(1f, (pageRect.rect.width - 24f) / 1320f)
                : 1f;
            // Example: a page 1000 wide gives scale (1000 - 24) / 1320, about 0.74; the Max below
            // stops it from going under 0.5, so very narrow pages are clipped instead of shrunk
            // further.
            var content = CreateAnchoredPanel(root.transform, "Redeem_ContentPanel", new Color(0.02f, 0.015f, 0.01f, 0.1f), new Vector2(1320f, 360f), new Vector2(0f, 126f));
            var contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0.5f, 1f);
            contentRect.anchorMax = new Vector2(0.5f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = new Vector2(0f, -24f);
            contentRect.localScale = Vector3.one * Mathf.Max(0.5f, scale);

            var input = CreateAnchoredPanel(content.transform, "Redeem_InputCard", new Color(0.025f, 0.018f, 0.012f, 0.82f), new Vector2(710f, 340f), new Vector2(-310f, 0f));
            CreateAnchoredText(input.transform, font, "Redeem Codes", 28, TextAnchor.MiddleCenter, Color.white, new Vector2(640f, 40f), new Vector2(0f, 134f));
            CreateOverlayText(CreateAnchoredPanel(input.transform, "Redeem_DescriptionPanel", new Color(0.02f, 0.015f, 0.01f, 0.74f), new Vector2(620f, 54f), new Vector2(0f, 78f)).transform, font, "Redeem special rewards using codes distributed through Discord, community events, giveaways and administrators.", 15, TextAnchor.MiddleCenter, new Color(0.86f, 0.8f, 0.68f, 1f));
            CreateAnchoredText(input.transform, font, "Reward Code", 17, TextAnchor.MiddleCenter, Color.white, new Vector2(620f, 24f), new Vector2(0f, 18f));
            codeInput = CreateInput(input.transform, font, 600f, 52f, "ENTER-CODE-HERE");
            SetAnchoredRect(codeInput.GetComponent<RectTransform>(), new Vector2(600f, 50f), new Vector2(0f, -26f));
            redeemButton = CreateButton(input.transform, font, "Redeem Reward", 320f, 54f);
            SetAnchoredRect(redeemButton.GetComponent<RectTransform>(), new Vector2(320f, 50f), new Vector2(0f, -84f));
            redeemButton.onClick.RemoveAllListeners();
            // The lambda reads codeInput at click time, so it always uses the field created by the
            // latest render.
            redeemButton.onClick.AddListener(() => ClientRequestRedeem(codeInput != null ? codeInput.text : ""));
            CreateAnchoredText(input.transform, font, "Status", 16, TextAnchor.MiddleCenter, Color.white, new Vector2(620f, 22f), new Vector2(0f, -126f));
            var statusPanel = CreateAnchoredPanel(input.transform, "Redeem_StatusPanel", new Color(0.04f, 0.03f, 0.02f, 0.84f), new Vector2(620f, 44f), new Vector2(0f, -154f));
            // Reads the local codes file only to choose the first status line; it has no effect on
            // which requests the server accepts.
            string initialStatus = HasRedeemCodesForDisplay() ? "Enter a reward code." : "No redeem codes available.";
            statusText = CreateOverlayText(statusPanel.transform, font, initialStatus, 15, TextAnchor.MiddleCenter, Color.yellow);
            CreateAnchoredText(input.transform, font, "Need help? Verify the code and contact a server administrator if the problem continues.", 13, TextAnchor.MiddleCenter, new Color(0.78f, 0.72f, 0.62f, 1f), new Vector2(620f, 24f), new Vector2(0f, -180f));

            var info = CreateAnchoredPanel(content.transform, "Redeem_InfoCard", new Color(0.025f, 0.018f, 0.012f, 0.82f), new Vector2(540f, 340f), new Vector2(330f, 0f));
            CreateAnchoredText(info.transform, font, "Code Types", 24, TextAnchor.MiddleCenter, Color.white, new Vector2(480f, 36f), new Vector2(0f, 134f));
            string infoText =
                "PUBLIC CODES - available to all players, usually one use per account.\n" +
                "EVENT CODES - distributed during community events or competitions.\n" +
                "GIVEAWAY CODES - shared through Discord, streams or giveaways.\n" +
                "SUPPORTER CODES - reserved for eligible supporter rewards.\n" +
                "LIMITED CODES - may expire, have global limits or restricted access.\n" +
                "ADMIN CODES - created for testing, compensation or special grants.\n\n" +
                "Codes may be case-sensitive depending on configuration. Successful redemption grants items directly through the reward system.";
            CreateAnchoredText(info.transform, font, infoText, 13, TextAnchor.UpperLeft, new Color(0.86f, 0.8f, 0.68f, 1f), new Vector2(480f, 178f), new Vector2(0f, 26f));
            CreateOverlayText(CreateAnchoredPanel(info.transform, "Redeem_ExamplePanel", new Color(0.04f, 0.03f, 0.02f, 0.84f), new Vector2(480f, 68f), new Vector2(0f, -130f)).transform, font, "Example Public Code: Evtavel-Fehu\nReward: 100 Coins, 25 Wood, 25 Stone\nAvailability: One use per Steam account", 14, TextAnchor.MiddleCenter, new Color(1f, 0.86f, 0.38f, 1f));

            SetStatus(initialStatus, false, true);
        }

        /// <summary>
        /// Returns true only if the codes file exists, parses, and holds at least one non-null code
        /// that is not disabled. Any read or parse exception gives false.
        /// </summary>
        private static bool HasRedeemCodesForDisplay()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(codesPath) || !File.Exists(codesPath))
                    return false;
                var json = File.ReadAllText(codesPath);
                if (string.IsNullOrWhiteSpace(json))
                    return false;
                var data = fastJSON.JSON.ToObject<RedeemCodesData>(json);
                return data != null && data.Codes != null && data.Codes.Any(code => code != null && !code.Disabled);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Client entry point: the code is trimmed, and the button stays disabled until
        /// OnRedeemResultClient re-enables it.
        /// </summary>
        internal static void ClientRequestRedeem(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0)
            {
                SetStatus("Enter a reward code.", false, true);
                return;
            }

            // Without a server peer nothing is sent, and the button stays enabled.
            var server = ZNet.instance?.GetServerPeer();
            if (server == null)
            {
                SetStatus("Redeem server is not available.", false);
                return;
            }

            SetStatus("Checking code...", false, true);
            if (redeemButton != null)
                redeemButton.interactable = false;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest, new object[] { code });
        }

        /// <summary>
        /// Server handler that runs the checks in order: known code, not disabled, not expired,
        /// allowed id, global limit, one per id, rewards present, prefabs valid, no duplicate
        /// pending grant. The first failure sends a result and stops. On success it records an
        /// in-flight entry and sends the grant, but nothing is counted until the ack.
        /// </summary>
        private static void OnRedeemRequestServer(long sender, string rawCode)
        {
            // Re-registers in case the routed RPC instance has changed since startup.
            RegisterRpcHandlers();
            // Uppercased and trimmed, so " evtavel-fehu" and "EVTAVEL-FEHU" match the same entry.
            string code = NormalizeCode(rawCode);
            string steamId = GetPeerSteamId(sender);
            string playerName = GetPeerName(sender);

            // Identity is the peer socket's host name, which GetPeerSteamId returns as empty when
            // the peer cannot be found.
            if (string.IsNullOrEmpty(steamId))
            {
                SendResult(sender, false, "Unable to identify player.");
                Log("Redeem failure: unknown player for code " + code);
                return;
            }

            lock (fileLock)
            {
                // Reloads both files from disk on every request, so edits made to the JSON between
                // requests are picked up.
                EnsureServerFilesLoaded();
                // Drops pending grants older than 60 seconds before they are counted toward the
                // usage limit below.
                CleanupInFlight();

                RedeemCode redeemCode = codesData.Codes.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
                if (redeemCode == null)
                {
                    SendResult(sender, false, "Code does not exist.");
                    Log("Redeem failure: invalid code '" + code + "' by " + playerName + " (" + steamId + ")");
                    AdminSuite.NotifyWebhook("Redeem Failure", playerName + " (" + steamId + ") tried invalid code " + code);
                    return;
                }

                if (redeemCode.Disabled)
                {
                    SendResult(sender, false, "Code disabled.");
                    Log("Redeem failure: disabled code '" + code + "' by " + playerName + " (" + steamId + ")");
                    AdminSuite.NotifyWebhook("Redeem Failure", playerName + " (" + steamId + ") tried disabled code " + code);
                    return;
                }

                if (IsExpired(redeemCode))
                {
                    SendResult(sender, false, "Code expired.");
                    Log("Redeem expired: '" + code + "' by " + playerName + " (" + steamId + ")");
                    AdminSuite.NotifyWebhook("Redeem Failure", playerName + " (" + steamId + ") tried expired code " + code);
                    return;
                }

                if (redeemCode.AllowedSteamIDs.Count > 0 && !redeemCode.AllowedSteamIDs.Contains(steamId, StringComparer.OrdinalIgnoreCase))
                {
                    SendResult(sender, false, "SteamID not allowed.");
                    Log("Redeem failure: restricted code '" + code + "' by " + playerName + " (" + steamId + ")");
                    return;
                }

                // Redemptions still waiting for their ack count as uses.
                if (redeemCode.MaxUses > 0 && redeemCode.Used + inFlight.Values.Count(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase)) >= redeemCode.MaxUses)
                {
                    SendResult(sender, false, "Usage limit reached.");
                    Log("Redeem failure: max uses reached for '" + code + "' by " + playerName + " (" + steamId + ")");
                    return;
                }

                // Only confirmed claims are in ClaimedSteamIDs; a pending grant for the same pair
                // is caught by the in-flight key check further down.
                if (redeemCode.OneTimePerSteamID && redeemCode.ClaimedSteamIDs.Contains(steamId, StringComparer.OrdinalIgnoreCase))
                {
                    SendResult(sender, false, "You already redeemed this code.");
                    Log("Redeem duplicate claim: '" + code + "' by " + playerName + " (" + steamId + ")");
                    AdminSuite.NotifyWebhook("Redeem Failure", playerName + " (" + steamId + ") duplicate claim for " + code);
                    return;
                }

                if (redeemCode.Rewards.Count == 0)
                {
                    SendResult(sender, false, "Reward configuration invalid.");
                    Log("Redeem failure: no rewards for '" + code + "' by " + playerName + " (" + steamId + ")");
                    return;
                }

                // Checked before anything is sent, so the client never receives a reward list
                // naming an item that cannot be built.
                string invalidPrefab = FindInvalidPrefab(redeemCode);
                if (!string.IsNullOrEmpty(invalidPrefab))
                {
                    SendResult(sender, false, "Reward configuration invalid.");
                    Log("Redeem invalid prefab: '" + invalidPrefab + "' in code '" + code + "'");
                    return;
                }

                // Example: ClaimKey("evtavel-fehu", "123") gives "EVTAVEL-FEHU|123".
                string key = ClaimKey(code, steamId);
                if (inFlight.ContainsKey(key))
                {
                    SendResult(sender, false, "Reward configuration invalid.");
                    return;
                }

                // The entry stores the sender so that OnRedeemAckServer accepts the ack only from
                // the same connection; it also counts toward MaxUses for 60 seconds.
                inFlight[key] = new InFlightRedeem
                {
                    Code = code,
                    SteamID = steamId,
                    PlayerName = playerName,
                    Sender = sender,
                    ExpiresUtc = DateTime.UtcNow.AddSeconds(60)
                };

                SendGrant(sender, redeemCode);
            }
        }

        /// <summary>
        /// Server handler for a client's ack. It needs a live in-flight entry with the same key and
        /// sender; an ack after CleanupInFlight has removed the entry is answered as invalid and
        /// nothing is counted. The entry is removed before the delivered flag is looked at, so a
        /// failed delivery frees the player to try again.
        /// </summary>
        private static void OnRedeemAckServer(long sender, string rawCode, bool delivered)
        {
            string code = NormalizeCode(rawCode);
            string steamId = GetPeerSteamId(sender);
            string key = ClaimKey(code, steamId);

            lock (fileLock)
            {
                InFlightRedeem pending;
                if (!inFlight.TryGetValue(key, out pending) || pending.Sender != sender)
                {
                    SendResult(sender, false, "Redeem confirmation was invalid.");
                    return;
                }
                inFlight.Remove(key);

                if (!delivered)
                {
                    SendResult(sender, false, "Rewards could not be delivered.");
                    Log("Redeem failure: client delivery failed for '" + code + "' by " + pending.PlayerName + " (" + steamId + ")");
                    AdminSuite.NotifyWebhook("Redeem Failure", pending.PlayerName + " (" + steamId + ") delivery failed for " + code);
                    return;
                }

                // Uses codesData as it was last loaded; the file is not re-read here, so the
                // increment below lands on that copy and is then saved.
                RedeemCode redeemCode = codesData.Codes.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));
                if (redeemCode == null)
                {
                    SendResult(sender, false, "Code does not exist.");
                    return;
                }

                if (!redeemCode.ClaimedSteamIDs.Contains(steamId, StringComparer.OrdinalIgnoreCase))
                    redeemCode.ClaimedSteamIDs.Add(steamId);
                redeemCode.Used++;
                claimsData.Claims.Add(new RedeemClaim
                {
                    Code = redeemCode.Code,
                    SteamID = steamId,
                    PlayerName = pending.PlayerName,
                    DateUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Result = "Claimed"
                });
                // Both files are rewritten whole, so any edits made on disk since the last load
                // are overwritten by the in-memory copy.
                SaveServerFiles();

                SendResult(sender, true, "Code redeemed successfully.");
                Log("Redeem success: '" + code + "' by " + pending.PlayerName + " (" + steamId + ")");
                AdminSuite.NotifyWebhook("Redeem Success", pending.PlayerName + " (" + steamId + ") redeemed " + code);
            }
        }

        /// <summary>
        /// Client handler that accepts grants only from the server peer. The package is read in the
        /// order SendGrant wrote it: code, count, then prefab, amount, quality and variant per
        /// reward. A failed reward does not stop the loop; later rewards are still tried. Any
        /// exception marks the whole grant undelivered, and an ack is always sent back.
        /// </summary>
        private static void OnGrantClient(long sender, ZPackage pkg)
        {
            var server = ZNet.instance?.GetServerPeer();
            if (server == null || sender != server.m_uid)
                return;

            string code = pkg.ReadString();
            bool delivered = true;

            try
            {
                var localPlayer = Player.m_localPlayer;
                var inventory = ValheimCompat.GetInventory(localPlayer);
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    var reward = new RedeemReward
                    {
                        Prefab = pkg.ReadString(),
                        Amount = pkg.ReadInt(),
                        Quality = pkg.ReadInt(),
                        Variant = pkg.ReadInt()
                    };
                    if (!GiveReward(localPlayer, inventory, reward))
                        delivered = false;
                }
            }
            catch
            {
                delivered = false;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcAck, new object[] { code, delivered });
        }

        /// <summary>
        /// Client handler; when no server peer is known the sender check is skipped, otherwise
        /// results from other peers are ignored.
        /// </summary>
        private static void OnRedeemResultClient(long sender, bool success, string message)
        {
            var server = ZNet.instance?.GetServerPeer();
            if (server != null && sender != server.m_uid)
                return;

            if (redeemButton != null)
                redeemButton.interactable = true;

            string friendlyMessage = FriendlyRedeemMessage(success, message);
            SetStatus(friendlyMessage, success);
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(success ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center, friendlyMessage);
        }

        /// <summary>
        /// Maps any server text onto one of seven fixed messages. Exact known texts pass through
        /// unchanged, others are matched by keyword, and anything unmatched becomes "Code does not
        /// exist.". Examples: "Unable to identify player." contains "identify" and becomes "SteamID
        /// not allowed."; "Rewards could not be delivered." contains "reward" and becomes "Reward
        /// configuration invalid."; "Redeem confirmation was invalid." matches nothing and becomes
        /// "Code does not exist.".
        /// </summary>
        private static string FriendlyRedeemMessage(bool success, string message)
        {
            if (success)
                return "Code redeemed successfully.";

            string normalized = (message ?? "").Trim();
            if (normalized == "Code does not exist." ||
                normalized == "Code disabled." ||
                normalized == "You already redeemed this code." ||
                normalized == "Code expired." ||
                normalized == "Usage limit reached." ||
                normalized == "SteamID not allowed." ||
                normalized == "Reward configuration invalid.")
                return normalized;

            string lowerMessage = normalized.ToLowerInvariant();
            if (lowerMessage.Contains("disabled")) return "Code disabled.";
            if (lowerMessage.Contains("expired")) return "Code expired.";
            if (lowerMessage.Contains("already")) return "You already redeemed this code.";
            if (lowerMessage.Contains("usage") || lowerMessage.Contains("maximum") || lowerMessage.Contains("max uses")) return "Usage limit reached.";
            if (lowerMessage.Contains("steamid") || lowerMessage.Contains("eligible") || lowerMessage.Contains("assigned") || lowerMessage.Contains("identify")) return "SteamID not allowed.";
            if (lowerMessage.Contains("reward") || lowerMessage.Contains("prefab") || lowerMessage.Contains("inventory") || lowerMessage.Contains("delivery") || lowerMessage.Contains("processing")) return "Reward configuration invalid.";

            return "Code does not exist.";
        }

        /// <summary>
        /// Returns false without giving anything for a missing player, inventory or prefab, an
        /// empty name or a non-positive amount. Otherwise it splits the amount into stacks no
        /// larger than the item's max stack size. Stacks that do not fit are dropped in front of
        /// the player, so true means every stack was either added or dropped.
        /// </summary>
        private static bool GiveReward(Player localPlayer, Inventory inventory, RedeemReward reward)
        {
            if (localPlayer == null || inventory == null || reward == null || string.IsNullOrWhiteSpace(reward.Prefab) || reward.Amount <= 0)
                return false;

            // Looks in the item database first and falls back to the scene's prefab list, the same
            // lookup order FindInvalidPrefab uses.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(reward.Prefab) : null;
            if (prefab == null && ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(reward.Prefab);
            if (prefab == null)
                return false;

            var dropItem = prefab.GetComponent<ItemDrop>();
            if (dropItem == null || dropItem.m_itemData == null || dropItem.m_itemData.m_shared == null)
                return false;

            int remaining = reward.Amount;
            // A max stack size of 0 or less is treated as 1, so the loop always ends. Example:
            // amount 120 with max stack 50 yields stacks of 50, 50 and 20.
            int maxStack = Mathf.Max(1, dropItem.m_itemData.m_shared.m_maxStackSize);
            while (remaining > 0)
            {
                int stack = Mathf.Min(remaining, maxStack);
                remaining -= stack;

                // A fresh copy of the prefab's item data for each stack, so stacks never share one
                // item object.
                var item = dropItem.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                item.m_quality = Mathf.Max(1, reward.Quality);
                item.m_variant = Mathf.Max(0, reward.Variant);

                if (inventory.CanAddItem(item, item.m_stack))
                    inventory.AddItem(item);
                else
                {
                    Vector3 pos = localPlayer.transform.position + localPlayer.transform.forward * 1.25f + Vector3.up * 0.5f;
                    ItemDrop.DropItem(item, stack, pos, Quaternion.identity);
                }
            }

            return true;
        }

        /// <summary>
        /// Package layout must stay in step with the read order in OnGrantClient; a null prefab is
        /// written as an empty string, which GiveReward rejects.
        /// </summary>
        private static void SendGrant(long sender, RedeemCode redeemCode)
        {
            var pkg = new ZPackage();
            pkg.Write(redeemCode.Code);
            pkg.Write(redeemCode.Rewards.Count);
            foreach (var reward in redeemCode.Rewards)
            {
                pkg.Write(reward.Prefab ?? "");
                pkg.Write(reward.Amount);
                pkg.Write(reward.Quality);
                pkg.Write(reward.Variant);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcGrant, new object[] { pkg });
        }

        private static void SendResult(long sender, bool success, string message)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcResult, new object[] { success, message ?? "" });
        }

        /// <summary>
        /// Creates the folders, then loads codes and claims. A missing codes file is replaced by
        /// the sample codes and written to disk. An empty file gives the samples in memory only. A
        /// parse failure gives an empty set. Afterwards neither object nor its list is null.
        /// </summary>
        private static void EnsureServerFilesLoaded()
        {
            EvtavelPaths.EnsureFreshStructure();
            Directory.CreateDirectory(dataFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(claimsPath));

            if (!File.Exists(codesPath))
            {
                codesData = SampleCodes();
                SaveCodes();
            }
            else
            {
                try
                {
                    var json = File.ReadAllText(codesPath);
                    codesData = string.IsNullOrWhiteSpace(json) ? SampleCodes() : fastJSON.JSON.ToObject<RedeemCodesData>(json);
                    // If the file parses to no codes and looks like fastJSON output of an
                    // anonymous type without a Codes key, the codes are taken from
                    // RedeemCodes.json under Root/Redeem instead, but only when that file holds at
                    // least one code.
                    if ((codesData == null || codesData.Codes == null || codesData.Codes.Count == 0) && LooksLikeAnonymousFastJson(codesPath))
                    {
                        string legacyPath = Path.Combine(EvtavelPaths.Root, "Redeem", "RedeemCodes.json");
                        if (File.Exists(legacyPath))
                        {
                            var legacyData = fastJSON.JSON.ToObject<RedeemCodesData>(File.ReadAllText(legacyPath));
                            if (legacyData != null && legacyData.Codes != null && legacyData.Codes.Count > 0)
                            {
                                codesData = legacyData;
                                Log("Redeem fresh file contains no Codes data, using legacy readable file: " + legacyPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Failed to parse redeem codes: " + ex.Message);
                    codesData = new RedeemCodesData();
                }
                if (codesData == null) codesData = new RedeemCodesData();
                if (codesData.Codes == null) codesData.Codes = new List<RedeemCode>();
            }

            if (!File.Exists(claimsPath))
            {
                claimsData = new RedeemClaimsData();
                SaveClaims();
            }
            else
            {
                try
                {
                    var json = File.ReadAllText(claimsPath);
                    claimsData = string.IsNullOrWhiteSpace(json) ? new RedeemClaimsData() : fastJSON.JSON.ToObject<RedeemClaimsData>(json);
                }
                catch (Exception ex)
                {
                    Log("Failed to parse redeem claim history: " + ex.Message);
                    claimsData = new RedeemClaimsData();
                }
                if (claimsData == null) claimsData = new RedeemClaimsData();
                if (claimsData.Claims == null) claimsData.Claims = new List<RedeemClaim>();
            }
        }

        /// <summary>
        /// A text check only: the file must contain a "$types" marker and an anonymous type name,
        /// and no "Codes" key. Read errors give false.
        /// </summary>
        private static bool LooksLikeAnonymousFastJson(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return false;
                var json = File.ReadAllText(path);
                return json.Contains("$types") &&
                       json.Contains("<>f__AnonymousType") &&
                       !json.Contains("\"Codes\"");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Three starter codes, each with no global cap (MaxUses 0) and one use per SteamID.
        /// </summary>
        private static RedeemCodesData SampleCodes()
        {
            return new RedeemCodesData
            {
                Codes = new List<RedeemCode>
                {
                    new RedeemCode
                    {
                        Code = "EVTAVEL-FEHU",
                        Disabled = false,
                        MaxUses = 0,
                        OneTimePerSteamID = true,
                        Rewards = new List<RedeemReward>
                        {
                            new RedeemReward { Prefab = "Coins", Amount = 100, Quality = 1, Variant = 0 },
                            new RedeemReward { Prefab = "Wood", Amount = 25, Quality = 1, Variant = 0 },
                            new RedeemReward { Prefab = "Stone", Amount = 25, Quality = 1, Variant = 0 }
                        }
                    },
                    new RedeemCode
                    {
                        Code = "EVTAVEL-WELCOME",
                        Disabled = false,
                        MaxUses = 0,
                        OneTimePerSteamID = true,
                        Rewards = new List<RedeemReward>
                        {
                            new RedeemReward { Prefab = "Wood", Amount = 100, Quality = 1, Variant = 0 },
                            new RedeemReward { Prefab = "Stone", Amount = 100, Quality = 1, Variant = 0 },
                            new RedeemReward { Prefab = "Resin", Amount = 50, Quality = 1, Variant = 0 }
                        }
                    },
                    new RedeemCode
                    {
                        Code = "EVTAVEL-VIKING",
                        Disabled = false,
                        MaxUses = 0,
                        OneTimePerSteamID = true,
                        Rewards = new List<RedeemReward>
                        {
                            new RedeemReward { Prefab = "Coins", Amount = 250, Quality = 1, Variant = 0 },
                            new RedeemReward { Prefab = "CookedMeat", Amount = 20, Quality = 1, Variant = 0 },
                            new RedeemReward { Prefab = "Honey", Amount = 20, Quality = 1, Variant = 0 }
                        }
                    }
                }
            };
        }

        private static void SaveServerFiles()
        {
            SaveCodes();
            SaveClaims();
        }

        /// <summary>
        /// Serialised with ToNiceJSON, indented so the file can be edited by hand; a write failure
        /// is not caught here.
        /// </summary>
        private static void SaveCodes()
        {
            File.WriteAllText(codesPath, fastJSON.JSON.ToNiceJSON(codesData));
        }

        private static void SaveClaims()
        {
            File.WriteAllText(claimsPath, fastJSON.JSON.ToNiceJSON(claimsData));
        }

        private static string NormalizeCode(string code)
        {
            return (code ?? "").Trim().ToUpperInvariant();
        }

        private static string ClaimKey(string code, string steamId)
        {
            return NormalizeCode(code) + "|" + steamId;
        }

        /// <summary>
        /// Only a parseable date counts. A value without a zone is taken as UTC, and the code
        /// expires once the current UTC time is past it.
        /// </summary>
        private static bool IsExpired(RedeemCode code)
        {
            if (string.IsNullOrWhiteSpace(code.ExpirationUtc))
                return false;
            DateTime expiry;
            if (!DateTime.TryParse(code.ExpirationUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiry))
                return false;
            return DateTime.UtcNow > expiry;
        }

        /// <summary>
        /// Returns the first reward name that resolves to no prefab or to one without an ItemDrop,
        /// or null when all rewards resolve.
        /// </summary>
        private static string FindInvalidPrefab(RedeemCode code)
        {
            foreach (var reward in code.Rewards)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(reward.Prefab) : null;
                if (prefab == null && ZNetScene.instance != null)
                    prefab = ZNetScene.instance.GetPrefab(reward.Prefab);
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                    return reward.Prefab;
            }
            return null;
        }

        /// <summary>
        /// Keys are copied to a list first, because removing entries while enumerating the
        /// dictionary would throw.
        /// </summary>
        private static void CleanupInFlight()
        {
            DateTime now = DateTime.UtcNow;
            foreach (var key in inFlight.Where(kv => kv.Value.ExpiresUtc < now).Select(kv => kv.Key).ToList())
                inFlight.Remove(key);
        }

        /// <summary>
        /// Uses the host name of the peer's socket as the player id; a missing peer, rpc or socket
        /// gives an empty string.
        /// </summary>
        private static string GetPeerSteamId(long sender)
        {
            var peer = ZNet.instance?.GetPeer(sender);
            return peer?.m_rpc?.GetSocket()?.GetHostName() ?? "";
        }

        private static string GetPeerName(long sender)
        {
            var peer = ZNet.instance?.GetPeer(sender);
            return peer?.m_playerName ?? "";
        }

        private static void SetStatus(string message, bool success)
        {
            SetStatus(message, success, false);
        }

        /// <summary>
        /// Neutral wins over success: yellow for prompts, green for success, red for failures,
        /// using rich-text tags that CreateText enables.
        /// </summary>
        private static void SetStatus(string message, bool success, bool neutral)
        {
            if (statusText != null)
            {
                if (neutral)
                    statusText.text = "<color=yellow>" + message + "</color>";
                else
                    statusText.text = success ? "<color=green>" + message + "</color>" : "<color=red>" + message + "</color>";
            }
        }

        /// <summary>
        /// If the shared log module throws, the message goes to the Unity console with a redeem
        /// prefix instead.
        /// </summary>
        private static void Log(string message)
        {
            try { LogsModule.Log(message); }
            catch { UnityEngine.Debug.Log("[WeltaFen Redeem] " + message); }
        }

        /// <summary>
        /// Both the typed text and the placeholder are children that stretch over the field;
        /// InputField shows the placeholder only while the text is empty.
        /// </summary>
        private static InputField CreateInput(Transform parent, Font font, float width, float height, string placeholderText)
        {
            var go = CreateUiObject("Redeem_CodeInput", parent);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.05f, 0.035f, 0.025f, 0.95f);
            VanillaRewardTheme.StylePanel(image, "Redeem_CodeInput");

            var input = go.AddComponent<InputField>();
            var text = CreateOverlayText(go.transform, font, "", 19, TextAnchor.MiddleLeft, Color.white);
            var placeholder = CreateOverlayText(go.transform, font, placeholderText, 18, TextAnchor.MiddleLeft, new Color(0.75f, 0.68f, 0.58f, 0.8f));
            input.textComponent = text;
            input.placeholder = placeholder;

            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            return input;
        }

        private static Button CreateButton(Transform parent, Font font, string label, float width, float height)
        {
            var go = CreateUiObject("Redeem_Button", parent);
            var image = go.AddComponent<Image>();
            image.color = new Color(0.24f, 0.13f, 0.055f, 0.95f);
            VanillaRewardTheme.StyleButton(image, image.color);
            var button = go.AddComponent<Button>();
            CreateOverlayText(go.transform, font, label, 18, TextAnchor.MiddleCenter, Color.white);

            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            return button;
        }

        private static GameObject CreatePanel(Transform parent, string name, Color color, float width, float height)
        {
            var panel = CreateUiObject(name, parent);
            var image = panel.AddComponent<Image>();
            image.color = color;
            VanillaRewardTheme.StylePanel(image, name);
            var le = panel.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            return panel;
        }

        /// <summary>
        /// Adds no anchoring of its own: the text stays stretched over its parent, with only its
        /// layout sizes set.
        /// </summary>
        private static Text CreateSizedText(Transform parent, Font font, string value, int size, TextAnchor anchor, Color color, float width, float height)
        {
            var text = CreateText(parent, font, value, size, anchor);
            text.color = color;
            var le = text.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.preferredWidth = width;
                le.preferredHeight = height;
            }
            return text;
        }

        private static GameObject CreateAnchoredPanel(Transform parent, string name, Color color, Vector2 size, Vector2 position)
        {
            var panel = CreatePanel(parent, name, color, size.x, size.y);
            SetAnchoredRect(panel.GetComponent<RectTransform>(), size, position);
            return panel;
        }

        /// <summary>
        /// Text wraps horizontally but may overflow vertically, so long strings grow past their box
        /// instead of being cut off.
        /// </summary>
        private static Text CreateAnchoredText(Transform parent, Font font, string value, int size, TextAnchor anchor, Color color, Vector2 rectSize, Vector2 position)
        {
            var text = CreateText(parent, font, value, size, anchor);
            text.color = color;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            SetAnchoredRect(text.GetComponent<RectTransform>(), rectSize, position);
            var le = text.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.preferredWidth = rectSize.x;
                le.preferredHeight = rectSize.y;
            }
            return text;
        }

        /// <summary>
        /// Anchors and pivot go to the parent's centre; the offsets then describe the same
        /// rectangle as sizeDelta and position. Example: size (600, 50) at (0, -26) gives offsetMin
        /// (-300, -51) and offsetMax (300, -1).
        /// </summary>
        private static void SetAnchoredRect(RectTransform rect, Vector2 size, Vector2 position)
        {
            if (rect == null)
                return;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            rect.offsetMin = new Vector2(position.x - size.x * 0.5f, position.y - size.y * 0.5f);
            rect.offsetMax = new Vector2(position.x + size.x * 0.5f, position.y + size.y * 0.5f);
        }

        /// <summary>
        /// Stretches over the whole parent with a 14 by 6 inset and removes the LayoutElement added
        /// by CreateText, so layout groups do not size it.
        /// </summary>
        private static Text CreateOverlayText(Transform parent, Font font, string value, int size, TextAnchor anchor, Color color)
        {
            var text = CreateText(parent, font, value, size, anchor);
            text.color = color;
            var rect = text.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(14, 6);
            rect.offsetMax = new Vector2(-14, -6);
            var le = text.GetComponent<LayoutElement>();
            if (le != null)
                UnityEngine.Object.Destroy(le);
            return text;
        }

        /// <summary>
        /// Base helper for all text: rich text on, stretched over the parent with an 8 by 4 inset,
        /// and a LayoutElement with preferred height 28 that callers may resize or remove.
        /// </summary>
        private static Text CreateText(Transform parent, Font font, string value, int size, TextAnchor anchor)
        {
            var go = CreateUiObject("Text", parent);
            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.alignment = anchor;
            text.supportRichText = true;
            text.color = Color.white;
            text.text = value;
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(8, 4);
            rect.offsetMax = new Vector2(-8, -4);
            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = 28;
            return text;
        }

        private static GameObject CreateUiObject(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Collects the children into a list before destroying them; Unity destroys objects at the
        /// end of the frame, so the old children still exist until then.
        /// </summary>
        private static void Clear(Transform parent)
        {
            var children = new List<GameObject>();
            foreach (Transform child in parent)
                children.Add(child.gameObject);
            foreach (var child in children)
                UnityEngine.Object.Destroy(child);
        }
    }
}
