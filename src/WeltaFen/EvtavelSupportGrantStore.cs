/*
 * Records support grants for players identified by SteamID64 in a JSON state file and makes each
 * grant idempotent by its transaction ID. Token grants are applied at once on the server in two
 * saved steps, "prepared" then "delivered", and any grant left prepared is settled by
 * RecoverPreparedTokenGrants during Initialize. Package grants are only queued. When a local
 * player spawns, the client asks the server, and the server sends every queued package for that
 * player's SteamID. The client adds the items under a hashed receipt file, and its acknowledgement
 * flips the transaction to delivered. The grant calls, Initialize and the server RPC handlers take
 * Gate before touching the shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using fastJSON;
using Splatform;

namespace WeltaFen
{
    internal static class EvtavelSupportGrantStore
    {
        /// <summary>
        /// Serializes access to state, ready and statePath between the grant calls, Initialize and
        /// the server RPC handlers.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Live copy of the persisted file; Save writes the whole object back, so an in-memory
        /// change that was never saved is lost on restart.
        /// </summary>
        private static State state = new State();
        /// <summary>
        /// False until Initialize both loads and saves successfully; while it is false, Validate
        /// refuses every grant with Unavailable.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// Empty until Initialize builds the path under EvtavelPaths.Internal.
        /// </summary>
        private static string statePath = "";
        /// <summary>
        /// Client-to-server request for queued packages; handled by OnRequest.
        /// </summary>
        private const string RpcRequest = "EvtavelSupport RequestPending";
        /// <summary>
        /// Server-to-client message carrying one package in the layout written by SendPackage and
        /// read by OnGrantClient.
        /// </summary>
        private const string RpcGrant = "EvtavelSupport DeliverPackage";
        /// <summary>
        /// Client-to-server reply carrying the transaction ID and whether every item was added.
        /// </summary>
        private const string RpcAck = "EvtavelSupport DeliverAck";

        private sealed class State
        {
            public int Version = 1;

            public List<Transaction> Transactions = new List<Transaction>();
        }

        private sealed class Transaction
        {
            /// <summary>
            /// Caller-supplied idempotency key; a repeated ID is answered from the stored record
            /// instead of granting again.
            /// </summary>
            public string Id = "";

            public string SteamId = "";

            /// <summary>
            /// Either "tokens" or "package"; every lookup in the store filters on this string.
            /// </summary>
            public string Kind = "";

            /// <summary>
            /// Token count for token grants and 0 for packages, which is why GrantPackage passes 0
            /// to Matches.
            /// </summary>
            public int Amount;

            /// <summary>
            /// Holds the pack's PackId for packages and stays empty for tokens.
            /// </summary>
            public string PackageName = "";

            /// <summary>
            /// Copy of the pack's rewards taken at queue time, so SendPackage sends what was valid
            /// then.
            /// </summary>
            public List<Reward> Rewards = new List<Reward>();

            /// <summary>
            /// Token grants move from "prepared" to "delivered"; packages move from "queued" to
            /// "delivered".
            /// </summary>
            public string Status = "";

            /// <summary>
            /// Balance read before a token grant; recovery compares the live balance with this and
            /// ResultingBalance to tell whether the balance write already happened.
            /// </summary>
            public int PreviousBalance;

            public int ResultingBalance;

            public DateTime CreatedUtc;
        }

        private sealed class Reward
        {
            /// <summary>
            /// Trimmed prefab name that the client looks up in ZNetScene.
            /// </summary>
            public string Prefab = "";

            public int Amount;

            /// <summary>
            /// Defaults to 1; GrantPackage refuses packs whose rewards go below 1 here or below 0
            /// in Variant.
            /// </summary>
            public int Quality = 1;

            public int Variant;
        }

        internal static void Initialize()
        {
            lock (Gate)
            {
                try
                {
                    EvtavelPaths.EnsureFreshStructure();
                    statePath = Path.Combine(EvtavelPaths.Internal, "EvtavelSupportGrants.json");
                    // An absent or blank file starts an empty state; a file that fails to parse
                    // throws into the catch and leaves the store not ready.
                    state = File.Exists(statePath) && !string.IsNullOrWhiteSpace(File.ReadAllText(statePath))
                        ? JSON.ToObject<State>(File.ReadAllText(statePath))
                        : new State();
                    // Covers JSON that deserializes to null or lacks the Transactions list.
                    if (state == null)
                    {
                        state = new State();
                    }

                    if (state.Transactions == null)
                    {
                        state.Transactions = new List<Transaction>();
                    }

                    // Runs before the first save, so a token grant interrupted between its two
                    // writes is settled on load and the result persisted.
                    RecoverPreparedTokenGrants();
                    // ready depends on this save, so an unwritable state directory keeps every
                    // grant refused.
                    ready = Save();
                }
                catch (Exception ex)
                {
                    ready = false;
                    LogsModule.Log("[EvtavelSupport] State unavailable: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Applies a token grant synchronously, returning Success, AlreadyProcessed, InvalidAmount,
        /// Unavailable or Failed, or whatever Validate returns.
        /// </summary>
        internal static EvtavelSupportGrantResult GrantTokens(string steamId64, int amount, string transactionId)
        {
            lock (Gate)
            {
                EvtavelSupportGrantResult invalid = Validate(steamId64, transactionId);
                if (invalid != null)
                {
                    return invalid;
                }

                if (amount <= 0)
                {
                    return Result(EvtavelSupportGrantStatus.InvalidAmount, transactionId, "Amount must be positive.");
                }

                // The same ID with the same SteamID and amount is answered from the stored record
                // and is never applied twice.
                Transaction existing = state.Transactions.FirstOrDefault(x => x.Id == transactionId);
                if (existing != null)
                {
                    if (!Matches(existing, steamId64, "tokens", amount, ""))
                    {
                        return Result(EvtavelSupportGrantStatus.Failed, transactionId, "Transaction ID was reused with different data.");
                    }

                    // A record still "prepared" means the balance write may or may not have
                    // happened, so it is reported as Unavailable rather than retried here; only
                    // RecoverPreparedTokenGrants on the next Initialize resolves it.
                    return existing.Status == "delivered"
                        ? Result(EvtavelSupportGrantStatus.AlreadyProcessed, transactionId, "Transaction already delivered.")
                        : Result(EvtavelSupportGrantStatus.Unavailable, transactionId, "Token transaction requires recovery; delivery is not confirmed.");
                }

                int previous;
                if (!WeltaFen.TryGetSupportTokenBalance(steamId64, out previous))
                {
                    return Result(EvtavelSupportGrantStatus.Unavailable, transactionId, "Token store is not available.");
                }

                // Overflow guard written as a subtraction so the sum is never computed: with
                // previous 2147483640 the headroom is 7, so an amount of 10 is refused.
                if (amount > int.MaxValue - previous)
                {
                    return Result(EvtavelSupportGrantStatus.InvalidAmount, transactionId, "Amount exceeds token limit.");
                }

                Transaction tx = new Transaction
                {
                    Id = transactionId,
                    SteamId = steamId64,
                    Kind = "tokens",
                    Amount = amount,
                    Status = "prepared",
                    PreviousBalance = previous,
                    ResultingBalance = previous + amount,
                    CreatedUtc = DateTime.UtcNow
                };

                // The prepared record is saved before the balance is touched, so a crash between
                // the two writes leaves enough data for recovery.
                state.Transactions.Add(tx);
                if (!Save())
                {
                    // The balance has not been written yet, so dropping the record restores the
                    // earlier in-memory state.
                    state.Transactions.Remove(tx);
                    return Result(EvtavelSupportGrantStatus.Failed, transactionId, "Could not persist transaction.");
                }

                string error;
                if (!WeltaFen.TrySetSupportTokenBalance(steamId64, tx.ResultingBalance, out error))
                {
                    // The record stays "prepared" in memory and on disk, so a retry with this ID
                    // returns Unavailable until recovery runs.
                    return Result(EvtavelSupportGrantStatus.Failed, transactionId, error);
                }

                tx.Status = "delivered";
                if (!Save())
                {
                    // The balance already holds the new value and the in-memory status is
                    // "delivered", so the next successful Save persists it. A restart before that
                    // sends the record through recovery, which marks it delivered if the balance
                    // still equals ResultingBalance.
                    return Result(EvtavelSupportGrantStatus.Failed, transactionId, "Token grant persisted; acknowledgement state could not be saved.");
                }

                return Result(EvtavelSupportGrantStatus.Success, transactionId, "Tokens granted.");
            }
        }

        /// <summary>
        /// Only records a package for later delivery; the items reach the player through the RPC
        /// exchange below, so success here is Queued.
        /// </summary>
        internal static EvtavelSupportGrantResult GrantPackage(string steamId64, string packageName, string transactionId)
        {
            lock (Gate)
            {
                EvtavelSupportGrantResult invalid = Validate(steamId64, transactionId);
                if (invalid != null)
                {
                    return invalid;
                }

                if (string.IsNullOrWhiteSpace(packageName))
                {
                    return Result(EvtavelSupportGrantStatus.UnknownPackage, transactionId, "Package name is required.");
                }

                Transaction existing = state.Transactions.FirstOrDefault(x => x.Id == transactionId);
                if (existing != null)
                {
                    // The stored PackId is compared ordinally with the caller's name, so a retry
                    // is recognized only when the same exact string is passed; an accepted ID
                    // reports AlreadyProcessed once acknowledged and Queued before that.
                    return Matches(existing, steamId64, "package", 0, packageName)
                        ? Result(existing.Status == "delivered" ? EvtavelSupportGrantStatus.AlreadyProcessed : EvtavelSupportGrantStatus.Queued, transactionId, "Package transaction already accepted; check delivery status.")
                        : Result(EvtavelSupportGrantStatus.Failed, transactionId, "Transaction ID was reused with different data.");
                }

                EvtavelRewardPackService.Pack pack = EvtavelRewardPackService.Find(packageName);
                if (pack == null)
                {
                    return Result(EvtavelSupportGrantStatus.UnknownPackage, transactionId, "Unknown package ID.");
                }

                if (!EvtavelRewardPackService.IsEnabled(pack) || pack.Rewards == null || pack.Rewards.Count == 0)
                {
                    return Result(EvtavelSupportGrantStatus.UnknownPackage, transactionId, "Configured package is unavailable.");
                }

                // A single bad reward rejects the whole pack rather than delivering part of it.
                if (pack.Rewards.Any(x => x == null ||
                    string.IsNullOrWhiteSpace(x.Prefab) ||
                    x.Amount <= 0 ||
                    x.Quality < 1 ||
                    x.Variant < 0))
                {
                    return Result(EvtavelSupportGrantStatus.UnknownPackage, transactionId, "Package contains invalid rewards.");
                }

                // Rewards are copied with trimmed prefab names, so later edits to the pack
                // configuration do not change a queued delivery.
                List<Reward> rewards = pack.Rewards
                    .Select(x => new Reward
                    {
                        Prefab = x.Prefab.Trim(),
                        Amount = x.Amount,
                        Quality = x.Quality,
                        Variant = x.Variant
                    })
                    .ToList();
                if (rewards.Count == 0)
                {
                    return Result(EvtavelSupportGrantStatus.UnknownPackage, transactionId, "Configured package has no valid rewards.");
                }

                Transaction tx = new Transaction
                {
                    Id = transactionId,
                    SteamId = steamId64,
                    Kind = "package",
                    PackageName = pack.PackId,
                    Rewards = rewards,
                    Status = "queued",
                    CreatedUtc = DateTime.UtcNow
                };

                state.Transactions.Add(tx);
                // On a failed save the record is dropped, so the caller can retry with the same
                // ID.
                if (!Save())
                {
                    state.Transactions.Remove(tx);
                    return Result(EvtavelSupportGrantStatus.Failed, transactionId, "Could not persist package delivery.");
                }

                return Result(EvtavelSupportGrantStatus.Queued, transactionId, "Package queued for the player.");
            }
        }

        /// <summary>
        /// Registers all three handlers on every peer, and each handler checks its own role on
        /// entry. It does nothing while automatic delivery is off or no routed RPC instance exists.
        /// </summary>
        internal static void RegisterRpcHandlers()
        {
            if (!ReleasePolicy.AutomaticDeliveryEnabled)
            {
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.Register(RpcRequest, new Action<long>(OnRequest));
            ZRoutedRpc.instance.Register<string, bool>(RpcAck, new Action<long, string, bool>(OnAck));
            ZRoutedRpc.instance.Register<ZPackage>(RpcGrant, new Action<long, ZPackage>(OnGrantClient));
        }

        /// <summary>
        /// The SteamID comes from the connected peer rather than from the message, so a client can
        /// only pull its own packages.
        /// </summary>
        private static void OnRequest(long sender)
        {
            string steamId;
            if (!WeltaFen.IsDedicatedServerForSupport() || !TryGetPeerSteamId(sender, out steamId) ||
                    !SteamIdAccess.IsValidSteamId64(steamId))
            {
                return;
            }

            lock (Gate)
            {
                // The list is copied before sending, and statuses stay "queued". Every later
                // request therefore resends each package until an acknowledgement arrives, and the
                // client receipt keeps a resend from granting twice.
                foreach (Transaction tx in state.Transactions.Where(x => x.Kind == "package" && x.Status == "queued" && x.SteamId == steamId).ToList())
                {
                    SendPackage(sender, tx);
                }
            }
        }

        /// <summary>
        /// Wire layout: ID, reward count, then prefab, amount, quality and variant per reward;
        /// OnGrantClient reads the fields in exactly this order.
        /// </summary>
        private static void SendPackage(long peerId, Transaction tx)
        {
            ZPackage package = new ZPackage();
            package.Write(tx.Id);
            package.Write(tx.Rewards.Count);
            foreach (Reward reward in tx.Rewards)
            {
                package.Write(reward.Prefab);
                package.Write(reward.Amount);
                package.Write(reward.Quality);
                package.Write(reward.Variant);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcGrant, package);
        }

        /// <summary>
        /// Only a positive acknowledgement changes anything; a false one leaves the package queued,
        /// so it is sent again on the next request.
        /// </summary>
        private static void OnAck(long sender, string transactionId, bool delivered)
        {
            string steamId;
            if (!WeltaFen.IsDedicatedServerForSupport() || !delivered)
            {
                return;
            }

            if (!TryGetPeerSteamId(sender, out steamId))
            {
                return;
            }

            lock (Gate)
            {
                // Matching on the sender's SteamID as well as the ID lets a peer complete only its
                // own deliveries, and requiring "queued" turns repeated acknowledgements into
                // no-ops.
                Transaction tx = state.Transactions.FirstOrDefault(x => x.Id == transactionId && x.Kind == "package" && x.Status == "queued" && x.SteamId == steamId);
                if (tx == null)
                {
                    return;
                }

                tx.Status = "delivered";
                if (!Save())
                {
                    // Reverting keeps memory in line with the file, so the package is resent later
                    // and the client answers from its receipt.
                    tx.Status = "queued";
                }
            }
        }

        private static void OnGrantClient(long sender, ZPackage pkg)
        {
            if (WeltaFen.IsDedicatedServerForSupport())
            {
                return;
            }

            // Only packages sent by the connected server peer are accepted.
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            if (server == null || server.m_uid != sender)
            {
                return;
            }

            string id = pkg.ReadString();
            // Same 128-character limit as Validate, checked before the ID is hashed into the
            // receipt path.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128)
            {
                return;
            }

            string receipt = null;
            bool playerReady = false;
            int count = 0;
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    // The receipt is keyed on world, local platform user and transaction, then
                    // hashed to an uppercase hex SHA-256 file name, so the same ID in another
                    // world or for another user gets its own file.
                    string playerId = ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID.m_userID;
                    string scope = ZNet.instance.GetWorldUID() + "|" + playerId + "|" + id;
                    string digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(scope))).Replace("-", "");
                    receipt = Path.Combine(EvtavelPaths.Internal, "SupportClientReceipts", digest + ".txt");
                }

                // An existing receipt means delivery was attempted before. "delivered" is
                // acknowledged again as true, while any other content, such as "started" from an
                // interrupted run, is acknowledged as false and logged instead of spawning the
                // items again.
                if (File.Exists(receipt))
                {
                    bool alreadyDelivered = File.ReadAllText(receipt) == "delivered";
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcAck, id, alreadyDelivered);
                    if (!alreadyDelivered)
                    {
                        LogsModule.Log("[EvtavelSupport] Delivery requires manual reconciliation: " + id);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                LogsModule.Log("[EvtavelSupport] Cannot read delivery receipt: " + ex.Message);
                return;
            }

            // Without a local player, or with a count outside 1 to 256, the method returns before
            // any receipt is written, so a later request can still deliver.
            playerReady = Player.m_localPlayer != null;
            count = pkg.ReadInt();
            if (!playerReady || count <= 0 || count > 256)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(receipt));
                // "started" is written before any item is added, so a crash mid-loop leaves a
                // receipt that blocks a second grant instead of duplicating items.
                File.WriteAllText(receipt, "started");
            }
            catch (Exception ex)
            {
                LogsModule.Log("[EvtavelSupport] Cannot persist delivery receipt: " + ex.Message);
                return;
            }

            // Items are added one by one; if a later reward fails, earlier ones stay in the
            // inventory and the receipt remains "started".
            for (int i = 0; i < count && playerReady; i++)
            {
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                int quality = pkg.ReadInt();
                int variant = pkg.ReadInt();
                GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (source == null)
                {
                    playerReady = false;
                    break;
                }

                // The prefab is instantiated only to obtain its ItemDrop data, and the world copy
                // is destroyed on every path below.
                GameObject existing = UnityEngine.Object.Instantiate(source, Player.m_localPlayer.transform.position, Quaternion.identity);
                ItemDrop drop = existing.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    UnityEngine.Object.Destroy(existing);
                    playerReady = false;
                    break;
                }

                // Stack, quality and variant come straight from the server message, and CanAddItem
                // then checks that the whole stack fits before it is added.
                drop.m_itemData.m_stack = amount;
                drop.m_itemData.m_quality = quality;
                drop.m_itemData.m_variant = variant;
                Inventory inventory = Player.m_localPlayer.GetInventory();
                if (inventory == null || !inventory.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                {
                    UnityEngine.Object.Destroy(existing);
                    playerReady = false;
                    break;
                }

                // An AddItem that returns false ends the loop and makes the acknowledgement false.
                playerReady = inventory.AddItem(drop.m_itemData);
                ZNetScene.instance.Destroy(existing);
            }

            if (playerReady)
            {
                try
                {
                    // Only a fully successful loop upgrades the receipt; if the write fails, the
                    // acknowledgement becomes false and the server keeps the package queued.
                    File.WriteAllText(receipt, "delivered");
                }
                catch (Exception ex)
                {
                    playerReady = false;
                    LogsModule.Log("[EvtavelSupport] Delivery receipt update failed: " + ex.Message);
                }
            }

            // True only when every item was added and the receipt now reads "delivered".
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcAck, id, playerReady);
        }

        /// <summary>
        /// Settles each prepared token grant by checking the live balance. With previous 50 and
        /// amount 20, a balance of 50 is raised to 70 and marked delivered, and a balance of 70 is
        /// marked delivered as already applied. Any other value, such as 65, stays prepared.
        /// </summary>
        private static void RecoverPreparedTokenGrants()
        {
            foreach (Transaction tx in state.Transactions.Where(x => x.Kind == "tokens" && x.Status == "prepared").ToList())
            {
                int current;
                if (!WeltaFen.TryGetSupportTokenBalance(tx.SteamId, out current))
                {
                    // A balance that cannot be read leaves the record prepared for the next
                    // Initialize.
                    continue;
                }

                string error;
                if (current == tx.PreviousBalance && WeltaFen.TrySetSupportTokenBalance(tx.SteamId, tx.ResultingBalance, out error))
                {
                    tx.Status = "delivered";
                }
                else if (current == tx.ResultingBalance)
                {
                    tx.Status = "delivered";
                }
            }
        }

        /// <summary>
        /// Shared guard for both grant calls; returns null when every check passes, otherwise the
        /// result for the first failing check.
        /// </summary>
        private static EvtavelSupportGrantResult Validate(string steamId64, string transactionId)
        {
            if (!ready)
            {
                return Result(EvtavelSupportGrantStatus.Unavailable, transactionId, "Support store is not ready.");
            }

            if (!SteamIdAccess.IsValidSteamId64(steamId64))
            {
                return Result(EvtavelSupportGrantStatus.InvalidSteamId, transactionId, "SteamID64 is invalid.");
            }

            if (string.IsNullOrWhiteSpace(transactionId) || transactionId.Length > 128)
            {
                return Result(EvtavelSupportGrantStatus.InvalidTransactionId, transactionId, "Transaction ID is invalid.");
            }

            // Control characters are refused even inside an ID of valid length.
            if (transactionId.Any(char.IsControl))
            {
                return Result(EvtavelSupportGrantStatus.InvalidTransactionId, transactionId, "Transaction ID contains control characters.");
            }

            return null;
        }

        /// <summary>
        /// A null package name on either side counts as empty, so token records, whose PackageName
        /// stays empty, match a call that passes "".
        /// </summary>
        private static bool Matches(Transaction tx, string steamId, string kind, int amount, string packageName)
        {
            return tx.SteamId == steamId &&
                   tx.Kind == kind &&
                   tx.Amount == amount &&
                   string.Equals(tx.PackageName ?? "", packageName ?? "", StringComparison.Ordinal);
        }

        private static bool TryGetPeerSteamId(long sender, out string steamId)
        {
            return SteamIdentity.TryGetSteamId64(ZNet.instance?.GetPeer(sender), out steamId);
        }

        /// <summary>
        /// Nulls become empty strings, so callers always receive a non-null ID and message.
        /// </summary>
        private static EvtavelSupportGrantResult Result(EvtavelSupportGrantStatus status, string id, string message)
        {
            return new EvtavelSupportGrantResult { Status = status, TransactionId = id ?? "", Message = message ?? "" };
        }

        /// <summary>
        /// Writes the full state to a .tmp file, then swaps it in with File.Replace or, on the
        /// first save, File.Move, so a failed write leaves the previous file in place. Any
        /// exception is logged and reported as false.
        /// </summary>
        private static bool Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                string temporary = statePath + ".tmp";
                File.WriteAllText(temporary, JSON.ToNiceJSON(state));
                if (File.Exists(statePath))
                {
                    File.Replace(temporary, statePath, null);
                }
                else
                {
                    File.Move(temporary, statePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogsModule.Log("[EvtavelSupport] State save failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hooks handler registration onto ZNetScene.Awake, so it runs on server and client alike.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                RegisterRpcHandlers();
            }
        }

        /// <summary>
        /// When the local player spawns on a non-server peer, it sends the request that makes the
        /// server push queued packages.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerReadyPatch
        {
            private static void Postfix(Player __instance)
            {
                if (!WeltaFen.IsDedicatedServerForSupport() && __instance == Player.m_localPlayer)
                {
                    ZRoutedRpc.instance?.InvokeRoutedRPC(RpcRequest);
                }
            }
        }
    }
}
