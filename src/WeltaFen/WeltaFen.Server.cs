/*
 * Holds the networked parts of the plugin: kits read from KitsData.cfg with chat commands to list
 * and take them, the token shop with server-side purchase checks, hourly and item-based token
 * grants, and the sync of reward tiers and access lists. The server answers each peer's
 * RPC_PeerInfo by pushing kits, shop data, that peer's balance and the reward package. Clients
 * register matching receivers in ZNetScene.Awake patches and store what arrives in the outer
 * class's static fields. A purchase goes from "Evtavel_Shop RequestBuy" to RPC_Buy, then back on
 * "Evtavel_Shop ResponceBuy" for the client to spawn items. Balances are keyed by the peer
 * socket's host name and saved to disk after each change.
 */
namespace WeltaFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Collections;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Events;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using Splatform;
    using static UnityEngine.UI.Button;

    public partial class WeltaFen : BaseUnityPlugin
    {
        #region Kits

        /// <summary>
        /// On the server this is filled from KitsData.cfg; on clients it is replaced wholesale by
        /// each "WeltaFen Kits" message.
        /// </summary>
        private static List<KitData> _kits = new List<KitData>();

        private static string KitsPath;
        /// <summary>
        /// Serialized copy of _kits that is sent to peers. ReadKitsData rebuilds it.
        /// </summary>
        private static string KitsJSON;
        /// <summary>
        /// Cooldown is in seconds, checked against the time stored at the last take. Group must be
        /// exactly "ALL" for the kit to be listed or taken. Items are "Prefab,Count" strings with
        /// the spaces stripped.
        /// </summary>
        public class KitData
        {
            public string Name = "Default";
            public int Cooldown;
            public string Group;

            public List<string> Items = new List<string>();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch_Kits
        {
            /// <summary>
            /// Registered without a server check. Only peers that are sent "WeltaFen Kits" receive
            /// it, and this hook also registers RedeemSystem's handlers.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                ZRoutedRpc.instance.Register<ZPackage>("WeltaFen Kits", AcceptKits);
                RedeemSystem.RegisterRpcHandlers();
            }

            /// <summary>
            /// Decompresses before reading the string, matching the server's write-then-compress
            /// order.
            /// </summary>
            private static void AcceptKits(long sender, ZPackage pkg)
            {
                pkg.Decompress();
                _kits = fastJSON.JSON.ToObject<List<KitData>>(pkg.ReadString());
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZnetSync_Kits
        {
            /// <summary>
            /// On the server, each peer's info handshake sends the current kits JSON to that peer
            /// only.
            /// </summary>
            private static void Postfix(ZRpc rpc)
            {
                if (IsServer)
                {
                    ZNetPeer peer = ValheimCompat.GetPeer(rpc);
                    if (peer != null)
                    {
                        ZPackage pkg = new ZPackage();
                        pkg.Write(KitsJSON);
                        pkg.Compress(CompressionLevel.Optimal);

                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "WeltaFen Kits", pkg);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the folder and an empty file so that ReadKitsData can always open the path.
        /// </summary>
        private static void InitKitsServer()
        {
            KitsPath = Path.Combine(Paths.ConfigPath, GUID, "KitsData.cfg");
            if (!Directory.Exists(Path.GetDirectoryName(KitsPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KitsPath));
            }
            if (!File.Exists(KitsPath))
            {
                File.Create(KitsPath).Dispose();
            }
            ReadKitsData();
        }
        /// <summary>
        /// Format: a header "[Name:Group:Cooldown]" followed by one item line per entry. Blank
        /// lines and lines starting with "#" are skipped. For example, "[Starter:ALL:3600]" then
        /// "Wood, 10" defines Starter for everyone with a one-hour cooldown and ten Wood.
        /// </summary>
        private static void ReadKitsData()
        {
            _kits = new List<KitData>();
            string[] lines = File.ReadAllLines(KitsPath);

            // Placeholder kit that collects item lines appearing before the first header. It is
            // never added to _kits, so those lines are dropped.
            KitData kit = new KitData();

            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) { continue; }

                if (lines[i].StartsWith("#")) { continue; }

                if (lines[i].StartsWith("["))
                {
                    // Strips the brackets and splits on colons, so "[Starter:ALL:3600]" becomes
                    // Starter, ALL and 3600. The header needs all three parts and a numeric
                    // cooldown.
                    string[] split = lines[i].Trim('[').Trim(']').Split(':');

                    kit = new KitData()
                    {
                        Name = split[0],
                        Group = split[1],
                        Cooldown = int.Parse(split[2]),
                    };

                    _kits.Add(kit);
                }
                else
                {
                    // Spaces are removed, so "Wood, 10" is stored as "Wood,10".
                    kit.Items.Add(lines[i].Replace(" ", ""));
                }
            }

            KitsJSON = fastJSON.JSON.ToJSON(_kits);

            print(KitsJSON);
        }

        /// <summary>
        /// Re-reads the file and sends a fresh package to every connected peer.
        /// </summary>
        private static void OnKitsChange()
        {
            print("[Evtavel ServerRewards] Kits Changed. Sending to all players.");

            ReadKitsData();

            var nodes = ValheimCompat.GetPeers();
            foreach (var peer in nodes)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(KitsJSON);
                pkg.Compress(CompressionLevel.Optimal);

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "WeltaFen Kits", pkg);
            }
        }
        #endregion

        #region Shop

        [HarmonyPatch(typeof(Chat), "InputText")]
        private static class Chat_InputText_Patch
        {
            const string command = "/kits";
            /// <summary>
            /// The trailing space means "/kits" never matches here, and neither does a bare "/kit".
            /// </summary>
            const string takeKit = "/kit ";

            /// <summary>
            /// Uses the time stored under "UL_Kits_&lt;name&gt;". For example, a 3600-second
            /// cooldown taken 1000 seconds ago leaves 2600 and refuses. A kit never taken is open,
            /// and a kit outside the group is refused with timeLeft 0.
            /// </summary>
            private static bool CanTake(KitData kit, out int timeLeft)
            {
                timeLeft = 0;
                if (!IsInGroup(kit)) { return false; }

                if (Player.m_localPlayer.m_customData.ContainsKey("UL_Kits_" + kit.Name))
                {
                    double time = ValheimCompat.TotalSeconds();
                    int prev = int.Parse(Player.m_localPlayer.m_customData["UL_Kits_" + kit.Name]);
                    timeLeft = kit.Cooldown - (int)(time - prev);
                    if (timeLeft > 0)
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    return true;
                }
            }

            /// <summary>
            /// Only the exact, case-sensitive group "ALL" is accepted.
            /// </summary>
            public static bool IsInGroup(KitData kit)
            {
                if (kit.Group == "ALL") { return true; }
                return false;
            }

            /// <summary>
            /// Prints each item's localized name and count. Prefabs that are not found are skipped,
            /// and a missing count is shown as 1.
            /// </summary>
            private static void DecodeKit(KitData kit)
            {
                foreach (string entry in kit.Items)
                {
                    string[] split = entry.Split(',');
                    var item = ZNetScene.instance.GetPrefab(split[0]);
                    if (ValheimCompat.Exists(item))
                    {
                        var itemDrop = item.GetComponent<ItemDrop>();
                        string name = Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name);
                        string count = split.Length > 1 ? split[1] : "1";
                        Chat.instance.AddString($"{name} <color=yellow>x{count}</color>");
                    }
                }
            }

            /// <summary>
            /// Returning false stops the game's own handling of the input, so these commands never
            /// go out as chat. Any other text returns true and continues normally.
            /// </summary>
            private static bool Prefix(Chat __instance)
            {
                string text = __instance.m_input.text;
                if (text == command)
                {
                    __instance.AddString($"Avaliable Kits:");
                    foreach (var kit in _kits)
                    {
                        if (IsInGroup(kit))
                        {
                            if (CanTake(kit, out int left))
                            {
                                __instance.AddString($"<color=#00FFFF>{kit.Name}</color> (<color=green>+</color>)");
                            }
                            else
                            {
                                __instance.AddString($"<color=#00FFFF>{kit.Name}</color> (<color=red>- {left.ToTime()} left</color>)");
                            }
                            DecodeKit(kit);
                        }
                    }
                    return false;
                }
                else if (text.StartsWith(takeKit))
                {
                    // "/kit Starter" gives "Starter". The kit lookup is exact and case-sensitive.
                    string kitName = text.Replace(takeKit, "");
                    KitData kit = _kits.Find(x => x.Name == kitName);

                    if (kit == null) { __instance.AddString($"<color=red>Kit {kitName} not found.</color>"); return false; }
                    if (!CanTake(kit, out _)) { __instance.AddString($"<color=red>You already have this kit.</color>"); return false; }

                    foreach (string entry in kit.Items)
                    {
                        string[] split = entry.Split(',');
                        var item = ZNetScene.instance.GetPrefab(split[0]);
                        if (ValheimCompat.Exists(item))
                        {
                            Player local = Player.m_localPlayer;
                            GameObject itemInstance = GameObject.Instantiate(item, local.transform.position + local.transform.forward * 1.5f + Vector3.up * 1.5f, Quaternion.identity);
                            // A missing count gives a stack of 1. The spawn-then-add flow leaves
                            // items that do not fit on the ground.
                            itemInstance.GetComponent<ItemDrop>().m_itemData.m_stack = split.Length <= 1 ? 1 : int.Parse(split[1]);
                            ValheimCompat.SaveItemDrop(itemInstance.GetComponent<ItemDrop>());
                            if (ValheimCompat.GetInventory(local).CanAddItem(itemInstance))
                            {
                                ValheimCompat.GetInventory(local).AddItem(itemInstance.GetComponent<ItemDrop>().m_itemData);
                                ZNetScene.instance.Destroy(itemInstance);
                            }
                        }
                    }

                    // Saved after the items are granted. CanTake reads this value for the
                    // cooldown.
                    Player.m_localPlayer.m_customData["UL_Kits_" + kit.Name] = ((int)ValheimCompat.TotalSeconds()).ToString();
                    __instance.AddString($"<color=green>Added kit {kit.Name}.</color>");
                    LogsModule.SendLogsToSS($"{Player.m_localPlayer.GetPlayerName()} just took kit {kit.Name}.");
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Patch
        {
            /// <summary>
            /// Restores each tier's saved ID, claim time and claimed day from the player's custom
            /// data, then resets any tier whose synced reward set Name differs from the saved ID.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (ValheimCompat.Exists(Player.m_localPlayer))
                {
                    Player player = Player.m_localPlayer;

                    if (player.m_customData.TryGetValue(_lastRewardsID_Key, out string savedId))
                    {
                        _currentRewardID = savedId;
                    }

                    if (player.m_customData.TryGetValue(_lastRewardsTime_Key, out string savedTime))
                    {
                        // Saved values were written by this plugin with int.ToString(), and
                        // int.Parse reads them back.
                        _currentRewardTime = int.Parse(savedTime);
                    }

                    if (player.m_customData.TryGetValue(_lastRewardsTaken_Key, out string savedTaken))
                    {
                        _currentTakenReward = int.Parse(savedTaken);
                    }

                    // A changed reward set name resets the claimed day to 0 and the time to
                    // -99999999. The elapsed time from that value then exceeds the cooldown, so
                    // day 1 is open at once.
                    if (_dailyRewardData.Name != _currentRewardID)
                    {
                        _currentRewardID = _dailyRewardData.Name;
                        _currentTakenReward = 0;
                        _currentRewardTime = -99999999;

                        Player.m_localPlayer.m_customData[_lastRewardsID_Key] = _currentRewardID;
                        Player.m_localPlayer.m_customData[_lastRewardsTaken_Key] = "0";
                        Player.m_localPlayer.m_customData[_lastRewardsTime_Key] = "-99999999";
                    }

                    if (player.m_customData.TryGetValue(_lastRewardsID_Key_PREMIUM, out string savedIdPremium))
                    {
                        _currentRewardID_PREMIUM = savedIdPremium;
                    }

                    if (player.m_customData.TryGetValue(_lastRewardsTime_Key_PREMIUM, out string savedTimePremium))
                    {
                        _currentRewardTime_PREMIUM = int.Parse(savedTimePremium);
                    }

                    if (player.m_customData.TryGetValue(_lastRewardsTaken_Key_PREMIUM, out string savedTakenPremium))
                    {
                        _currentTakenReward_PREMIUM = int.Parse(savedTakenPremium);
                    }

                    if (_dailyRewardData_PREMIUM.Name != _currentRewardID_PREMIUM)
                    {
                        _currentRewardID_PREMIUM = _dailyRewardData_PREMIUM.Name;
                        _currentTakenReward_PREMIUM = 0;
                        _currentRewardTime_PREMIUM = -99999999;

                        Player.m_localPlayer.m_customData[_lastRewardsID_Key_PREMIUM] = _currentRewardID_PREMIUM;
                        Player.m_localPlayer.m_customData[_lastRewardsTaken_Key_PREMIUM] = "0";
                        Player.m_localPlayer.m_customData[_lastRewardsTime_Key_PREMIUM] = "-99999999";
                    }

                    // Epic and Legendary state is only read and reset when ReleasePolicy supports
                    // that tier.
                    if (ReleasePolicy.SupportsTier("Epic"))
                    {
                        if (player.m_customData.TryGetValue(_lastRewardsID_Key_EPIC, out string savedIdEpic)) _currentRewardID_EPIC = savedIdEpic;
                        if (player.m_customData.TryGetValue(_lastRewardsTime_Key_EPIC, out string savedTimeEpic)) _currentRewardTime_EPIC = int.Parse(savedTimeEpic);
                        if (player.m_customData.TryGetValue(_lastRewardsTaken_Key_EPIC, out string savedTakenEpic)) _currentTakenReward_EPIC = int.Parse(savedTakenEpic);
                    }

                    if (ReleasePolicy.SupportsTier("Legendary"))
                    {
                        if (player.m_customData.TryGetValue(_lastRewardsID_Key_LEGENDARY, out string savedIdLegendary)) _currentRewardID_LEGENDARY = savedIdLegendary;
                        if (player.m_customData.TryGetValue(_lastRewardsTime_Key_LEGENDARY, out string savedTimeLegendary)) _currentRewardTime_LEGENDARY = int.Parse(savedTimeLegendary);
                        if (player.m_customData.TryGetValue(_lastRewardsTaken_Key_LEGENDARY, out string savedTakenLegendary)) _currentTakenReward_LEGENDARY = int.Parse(savedTakenLegendary);
                    }

                    if (ReleasePolicy.SupportsTier("Epic") && _dailyRewardData_EPIC.Name != _currentRewardID_EPIC)
                    {
                        _currentRewardID_EPIC = _dailyRewardData_EPIC.Name;
                        _currentTakenReward_EPIC = 0;
                        _currentRewardTime_EPIC = -99999999;

                        Player.m_localPlayer.m_customData[_lastRewardsID_Key_EPIC] = _currentRewardID_EPIC;
                        Player.m_localPlayer.m_customData[_lastRewardsTaken_Key_EPIC] = "0";
                        Player.m_localPlayer.m_customData[_lastRewardsTime_Key_EPIC] = "-99999999";
                    }

                    if (ReleasePolicy.SupportsTier("Legendary") && _dailyRewardData_LEGENDARY.Name != _currentRewardID_LEGENDARY)
                    {
                        _currentRewardID_LEGENDARY = _dailyRewardData_LEGENDARY.Name;
                        _currentTakenReward_LEGENDARY = 0;
                        _currentRewardTime_LEGENDARY = -99999999;

                        Player.m_localPlayer.m_customData[_lastRewardsID_Key_LEGENDARY] = _currentRewardID_LEGENDARY;
                        Player.m_localPlayer.m_customData[_lastRewardsTaken_Key_LEGENDARY] = "0";
                        Player.m_localPlayer.m_customData[_lastRewardsTime_Key_LEGENDARY] = "-99999999";
                    }
                }

            }
        }

        /// <summary>
        /// Shop model built from ShopData.cfg and sent to clients as JSON. Slots are matched by
        /// Name when buying.
        /// </summary>
        public class ShopData
        {
            public List<ShopSlot> ShopSlots = new List<ShopSlot>();

            public class ShopSlot
            {
                public string Name;
                public int Cost;
                public string Color;
                /// <summary>
                /// A OneTime slot can be bought once per user; RPC_Buy records the name in
                /// _oneTimePurchases.
                /// </summary>
                public bool OneTime;
                public string icon;

                public List<ShopItem> Items = new List<ShopItem>();
                public class ShopItem
                {
                    public string Prefab;
                    public int Amount;
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch_Shop
        {
            /// <summary>
            /// The server registers the request handlers and clients the response handlers, so each
            /// side handles only the messages aimed at it.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                if (IsServer)
                {
                    ZRoutedRpc.instance.Register<string>("Evtavel_Shop RequestBuy", RPC_Buy);
                    ZRoutedRpc.instance.Register("Evtavel_Shop RequestTokens", RPC_RequestTokens);
                    ZRoutedRpc.instance.Register<int, string>("Evtavel_Shop RequestTokens_Int", RPC_RequestTokens_Valued);
                }
                else
                {
                    ZRoutedRpc.instance.Register<ZPackage>("Evtavel_Shop Accept", AcceptShop);
                    ZRoutedRpc.instance.Register<int>("Evtavel_Shop Tokens", AcceptTokens);
                    ZRoutedRpc.instance.Register<ZPackage>("Evtavel_Shop ResponceBuy", RPC_BuyResponce);
                }

            }

            // When each player last got the hourly tokens; a player's game asks once an hour of play.
            private static readonly Dictionary<string, DateTime> _lastHourTokens = new Dictionary<string, DateTime>();

            /// <summary>
            /// Grants HourTokensAmount to the peer identified by its socket host name, rejecting
            /// "0" and unknown peers. For example, with 10 per hour a balance of 25 becomes 35, and
            /// the new balance is sent back.
            /// </summary>
            private static void RPC_RequestTokens(long sender)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) { return; }

                string userID = peer.m_rpc.GetSocket().GetHostName();
                if (userID == "0") { return; }

                // A minute short of an hour, so that network delays never refuse the game's hourly request.
                if (_lastHourTokens.TryGetValue(userID, out DateTime last) && (DateTime.UtcNow - last).TotalMinutes < 59) { return; }
                _lastHourTokens[userID] = DateTime.UtcNow;

                if (!_playerTokens.ContainsKey(userID))
                {
                    _playerTokens.Add(userID, 0);
                }

                _playerTokens[userID] += HourTokensAmount.Value;

                LogsModule.Log($"{userID} got {HourTokensAmount.Value} tokens. Current balance: {_playerTokens[userID]} (Hour Cycle)");

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Tokens", _playerTokens[userID]);

                SaveTokens();
            }

            /// <summary>
            /// Adds val to the sender's balance with no hourly limit and logs msg as the reason.
            /// The token item's right-click uses this.
            /// </summary>
            private static void RPC_RequestTokens_Valued(long sender, int val, string msg)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) { return; }

                string userID = peer.m_rpc.GetSocket().GetHostName();
                if (userID == "0") { return; }

                if (!_playerTokens.ContainsKey(userID))
                {
                    _playerTokens.Add(userID, 0);
                }

                _playerTokens[userID] += val;

                LogsModule.Log($"{userID} got {val} tokens. Current balance: {_playerTokens[userID]} ({msg})");

                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Tokens", _playerTokens[userID]);

                SaveTokens();
            }

            /// <summary>
            /// Message format: a success bool, then either a reason string or the JSON list of
            /// items. On failure the reason is shown in the centre and the rewards window is
            /// closed.
            /// </summary>
            private static void RPC_BuyResponce(long sender, ZPackage pkg)
            {
                pkg.Decompress();
                if (!pkg.ReadBool())
                {
                    string responce = pkg.ReadString();
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Failed to buy item: " + responce);
                    RewardsUI.Hide();
                    return;
                }
                List<ShopData.ShopSlot.ShopItem> items = fastJSON.JSON.ToObject<List<ShopData.ShopSlot.ShopItem>>(pkg.ReadString());
                Player local = Player.m_localPlayer;
                foreach (var shopItem in items)
                {
                    // Looked up in ObjectDB, and unknown prefabs are skipped. Items that do not
                    // fit the inventory stay dropped next to the player.
                    var item = ObjectDB.instance.GetItemPrefab(shopItem.Prefab);
                    if (ValheimCompat.Exists(item))
                    {
                        GameObject itemInstance = GameObject.Instantiate(item, local.transform.position + local.transform.forward * 1.5f + Vector3.up * 1.5f, Quaternion.identity);
                        itemInstance.GetComponent<ItemDrop>().m_itemData.m_stack = shopItem.Amount;
                        ValheimCompat.SaveItemDrop(itemInstance.GetComponent<ItemDrop>());
                        if (ValheimCompat.GetInventory(local).CanAddItem(itemInstance))
                        {
                            ValheimCompat.GetInventory(local).AddItem(itemInstance.GetComponent<ItemDrop>().m_itemData);
                            ZNetScene.instance.Destroy(itemInstance);
                        }
                    }
                }
            }

            /// <summary>
            /// Server-side purchase. Checks run in this order: the user has a balance, the item
            /// exists, the one-time rule, then the price. Each failure sends a false response with
            /// a reason. On success the cost is deducted, the items are sent, the one-time list and
            /// balance are saved, and the new balance is pushed.
            /// </summary>
            private static void RPC_Buy(long sender, string name)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null) { return; }

                string userID = peer.m_rpc.GetSocket().GetHostName();
                // A user only has a balance after ZnetSync_Shop or a token grant has created one.
                // Without it the request is dropped with no reply.
                if (userID == "0" || !_playerTokens.ContainsKey(userID))
                {
                    return;
                }

                // Slots from ShopData.cfg are searched first by exact name. If none matches, the
                // reward pack service is reloaded and asked for a slot with that name.
                ShopData.ShopSlot item = _shopData != null && _shopData.ShopSlots != null ? _shopData.ShopSlots.Find(x => x.Name == name) : null;
                if (item == null)
                {
                    EvtavelRewardPackService.Load();
                    item = EvtavelRewardPackService.ToShopSlot(name);
                }

                if (item == null)
                {
                    ZPackage failResponce = new ZPackage();
                    failResponce.Write(false);
                    failResponce.Write("Reward Pack is not configured");
                    failResponce.Compress(CompressionLevel.Optimal);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Evtavel_Shop ResponceBuy", failResponce);
                    return;
                }

                if (item.OneTime && _oneTimePurchases.ContainsKey(userID) && _oneTimePurchases[userID].Contains(name))
                {
                    ZPackage failResponce = new ZPackage();
                    failResponce.Write(false);
                    failResponce.Write("You already bought this item");
                    failResponce.Compress(CompressionLevel.Optimal);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Evtavel_Shop ResponceBuy", failResponce);
                    return;
                }

                if (item.Cost > _playerTokens[userID])
                {
                    ZPackage failResponce = new ZPackage();
                    failResponce.Write(false);
                    failResponce.Write("Not enough tokens");
                    failResponce.Compress(CompressionLevel.Optimal);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Evtavel_Shop ResponceBuy", failResponce);
                    return;
                }

                // Deducted before the reply is sent, and saved by SaveTokens at the end.
                _playerTokens[userID] -= item.Cost;

                ZPackage responce = new ZPackage();
                responce.Write(true);
                responce.Write(fastJSON.JSON.ToJSON(item.Items));
                responce.Compress(CompressionLevel.Optimal);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Evtavel_Shop ResponceBuy", responce);

                if (item.OneTime)
                {
                    if (!_oneTimePurchases.ContainsKey(userID))
                    {
                        _oneTimePurchases.Add(userID, new List<string>());
                    }

                    _oneTimePurchases[userID].Add(name);
                    SaveOneTimePurchases();
                }

                LogsModule.Log($"{userID} bought {name} for {item.Cost} tokens. Their balance is {_playerTokens[userID]}");
                AdminSuite.NotifyWebhook("Kit Pack Purchase", userID + " purchased " + name + " for " + item.Cost + " Server Tokens. Balance: " + _playerTokens[userID]);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Tokens", _playerTokens[userID]);

                SaveTokens();
            }

            private static void AcceptShop(long sender, ZPackage pkg)
            {
                pkg.Decompress();
                _shopData = fastJSON.JSON.ToObject<ShopData>(pkg.ReadString());
            }

            /// <summary>
            /// The first sync after start only sets the flag. Later increases show "You earned N":
            /// 30 then 40 shows 10. Decreases are silent.
            /// </summary>
            private static void AcceptTokens(long sender, int tokens)
            {
                int previousTokens = MyTokens;
                MyTokens = tokens;

                EvtavelRewardsUIRoot.UpdateTokens();

                if (_tokenSyncReceived && tokens > previousTokens && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"You earned {tokens - previousTokens} Server Tokens.");
                }

                _tokenSyncReceived = true;
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZnetSync_Shop
        {
            /// <summary>
            /// Runs on the server for each connecting peer. It sends the shop JSON, creates a zero
            /// balance for a new user, and pushes the current balance.
            /// </summary>
            private static void Postfix(ZRpc rpc)
            {
                if (!IsServer)
                {
                    return;
                }

                ZNetPeer peer = ValheimCompat.GetPeer(rpc);

                if (peer != null)
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(ShopJSON);
                    pkg.Compress(CompressionLevel.Optimal);

                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Accept", pkg);

                    // Uses the same host-name key as the RPC handlers. A new user starts at 0 and
                    // is saved at once, but "0" never gets an entry.
                    string userID = peer.m_socket.GetHostName();

                    if (!_playerTokens.ContainsKey(userID))
                    {
                        if (userID != "0")
                        {
                            _playerTokens.Add(userID, 0);
                            SaveTokens();
                        }
                    }

                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Tokens", _playerTokens.TryGetValue(userID, out int tokens) ? tokens : 0);
                }
            }
        }


        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Patch_Shop
        {
            /// <summary>
            /// Seconds of play counted toward the next hourly token request. It is kept in the
            /// player's custom data rather than in a field.
            /// </summary>
            const string key = "UL_SR_Time";

            /// <summary>
            /// The player that already has a counting coroutine, so another OnSpawned for the same
            /// player does not start a second one.
            /// </summary>
            static Player routinePlayer;
            /// <summary>
            /// Adds 60 to the stored count each minute while this player is the local player. At
            /// 3600 (the sixtieth minute) it resets to "0" and asks the server for the hourly
            /// tokens. A malformed or negative count restarts from 0.
            /// </summary>
            static IEnumerator EachMinuteRoutine(Player player)
            {
                while (ValheimCompat.Exists(player) && player == Player.m_localPlayer)
                {
                    yield return new WaitForSeconds(60f);
                    if (ValheimCompat.Exists(player))
                    {
                        if (!player.m_customData.ContainsKey(key))
                        {
                            player.m_customData.Add(key, "0");
                        }
                        if (!int.TryParse(player.m_customData[key], out int current) || current < 0)
                        {
                            current = 0;
                        }
                        current += 60;
                        player.m_customData[key] = current.ToString();

                        if (current >= 3600)
                        {
                            player.m_customData[key] = "0";
                            ZRoutedRpc.instance.InvokeRoutedRPC(ValheimCompat.GetServerPeerID(), "Evtavel_Shop RequestTokens");
                        }
                    }
                }
            }

            private static void Postfix()
            {
                if (!ValheimCompat.Exists(Player.m_localPlayer) || routinePlayer == Player.m_localPlayer) { return; }

                routinePlayer = Player.m_localPlayer;

                Player.m_localPlayer.StartCoroutine(EachMinuteRoutine(Player.m_localPlayer));
            }

            [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
            private static class InventoryGui_OnRightClickItem_Patch
            {
                /// <summary>
                /// Starts at DateTime.MinValue, so the first use is never blocked.
                /// </summary>
                static DateTime LastActivation;

                /// <summary>
                /// Right-clicking an item named "Evtavel Tokens" in the player's own inventory
                /// turns it into account tokens. Other items and other grids fall through to the
                /// game's handling.
                /// </summary>
                private static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
                {
                    if (ValheimCompat.GetInventory(grid) == ValheimCompat.GetInventory(Player.m_localPlayer))
                    {
                        if (item != null && ValheimCompat.Exists(Player.m_localPlayer) && item.m_shared.m_name == "Evtavel Tokens")
                        {
                            // Eight-second gap between uses. Inside it the click is still
                            // swallowed, returning false, but nothing happens.
                            if ((DateTime.Now - LastActivation).TotalSeconds >= 8)
                            {
                                // The whole stack is removed and its size is sent to the server.
                                // For example, a stack of 25 adds 25 tokens.
                                var amount = item.m_stack;
                                ValheimCompat.GetInventory(grid)?.RemoveItem(item, amount);
                                LastActivation = DateTime.Now;
                                ZRoutedRpc.instance.InvokeRoutedRPC(ValheimCompat.GetServerPeerID(), "Evtavel_Shop RequestTokens_Int", amount, "Used Evtavel Tokens Item");
                                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, $"Added {amount} tokens to your account");
                            }
                            return false;
                        }
                    }
                    return true;
                }
            }
        }
        #endregion

        #region Rewards

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Registered on both sides. The server sends this package, and clients store it
            /// through AcceptDailyRewardPackage.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                ZRoutedRpc.instance.Register<ZPackage>("WeltaFen Accept", AcceptDailyRewardPackage);
            }

            /// <summary>
            /// Reads eight strings in the exact order the server writes them: admin IDs, daily
            /// data, premium IDs, premium data, epic IDs, epic data, legendary IDs, legendary data.
            /// A mismatch would shift every later field.
            /// </summary>
            private static void AcceptDailyRewardPackage(long sender, ZPackage pkg)
            {
                try
                {
                    pkg.Decompress();

                    _adminUsers = SafeStringListFromJson(pkg.ReadString());
                    DailyRewardData daily = SafeDailyFromJson(pkg.ReadString(), "Daily");
                    _premiumUsers = SafeStringListFromJson(pkg.ReadString());
                    DailyRewardData premium = SafeDailyFromJson(pkg.ReadString(), "Premium");
                    _epicUsers = SafeStringListFromJson(pkg.ReadString());
                    DailyRewardData epic = SafeDailyFromJson(pkg.ReadString(), "Epic");
                    _legendaryUsers = SafeStringListFromJson(pkg.ReadString());
                    DailyRewardData legendary = SafeDailyFromJson(pkg.ReadString(), "Legendary");

                    _dailyRewardData = daily;
                    // A tier the account is not entitled to keeps its Name and Cooldown but gets
                    // an empty reward list. The grid then shows the denial message, and
                    // SyncRewardState does not reset progress on a name change.
                    _dailyRewardData_PREMIUM = SteamIdAccess.HasPremium(_localUserID) || (_premiumUsers != null && _premiumUsers.Contains(_localUserID)) ? premium : new DailyRewardData { Name = premium.Name, Cooldown = premium.Cooldown, Rewards = new List<string>() };
                    _dailyRewardData_EPIC = SteamIdAccess.HasEpic(_localUserID) || (_epicUsers != null && _epicUsers.Contains(_localUserID)) ? epic : new DailyRewardData { Name = epic.Name, Cooldown = epic.Cooldown, Rewards = new List<string>() };
                    _dailyRewardData_LEGENDARY = SteamIdAccess.HasLegendary(_localUserID) || (_legendaryUsers != null && _legendaryUsers.Contains(_localUserID)) ? legendary : new DailyRewardData { Name = legendary.Name, Cooldown = legendary.Cooldown, Rewards = new List<string>() };
                    LogRewardIntervals();
                    RewardsUI.RefreshAdminTabVisibility();

                    if (ValheimCompat.Exists(Player.m_localPlayer))
                    {
                        // Reset taken progress to day 1 whenever the reward set changes.
                        SyncRewardState(_dailyRewardData, ref _currentRewardID, ref _currentTakenReward, ref _currentRewardTime, _lastRewardsID_Key, _lastRewardsTaken_Key, _lastRewardsTime_Key);
                        SyncRewardState(_dailyRewardData_PREMIUM, ref _currentRewardID_PREMIUM, ref _currentTakenReward_PREMIUM, ref _currentRewardTime_PREMIUM, _lastRewardsID_Key_PREMIUM, _lastRewardsTaken_Key_PREMIUM, _lastRewardsTime_Key_PREMIUM);
                        if (ReleasePolicy.SupportsTier("Epic"))
                        {
                            SyncRewardState(_dailyRewardData_EPIC, ref _currentRewardID_EPIC, ref _currentTakenReward_EPIC, ref _currentRewardTime_EPIC, _lastRewardsID_Key_EPIC, _lastRewardsTaken_Key_EPIC, _lastRewardsTime_Key_EPIC);
                        }
                        if (ReleasePolicy.SupportsTier("Legendary"))
                        {
                            SyncRewardState(_dailyRewardData_LEGENDARY, ref _currentRewardID_LEGENDARY, ref _currentTakenReward_LEGENDARY, ref _currentRewardTime_LEGENDARY, _lastRewardsID_Key_LEGENDARY, _lastRewardsTaken_Key_LEGENDARY, _lastRewardsTime_Key_LEGENDARY);
                        }
                    }
                }
                catch (Exception e)
                {
                    // After a parse failure, fields that are still null get default data so the
                    // renderers have something to read.
                    LogsModule.Log("Failed to parse daily rewards package: " + e.Message);
                    if (_dailyRewardData == null) { _dailyRewardData = new DailyRewardData(); }
                    if (_dailyRewardData_PREMIUM == null) { _dailyRewardData_PREMIUM = new DailyRewardData(); }
                    if (_dailyRewardData_EPIC == null) { _dailyRewardData_EPIC = new DailyRewardData(); }
                    if (_dailyRewardData_LEGENDARY == null) { _dailyRewardData_LEGENDARY = new DailyRewardData(); }
                }
            }

            /// <summary>
            /// Turns one tier's JSON into usable data. Blank or null JSON gives defaults, a blank
            /// Name takes fallbackName, and null Rewards becomes an empty list. A cooldown under
            /// 3600 becomes 86400, so 1800 is raised to a day. A parse error returns an empty tier
            /// under fallbackName.
            /// </summary>
            private static DailyRewardData SafeDailyFromJson(string json, string fallbackName)
            {
                try
                {
                    DailyRewardData data = string.IsNullOrWhiteSpace(json) ? new DailyRewardData() : fastJSON.JSON.ToObject<DailyRewardData>(json);
                    if (data == null) { data = new DailyRewardData(); }
                    if (string.IsNullOrWhiteSpace(data.Name)) { data.Name = fallbackName; }
                    if (data.Rewards == null) { data.Rewards = new List<string>(); }
                    if (data.Cooldown < 3600) { data.Cooldown = 86400; }
                    return data;
                }
                catch (Exception e)
                {
                    LogsModule.Log("Failed to parse " + fallbackName + " rewards JSON: " + e.Message);
                    return new DailyRewardData { Name = fallbackName, Cooldown = 86400, Rewards = new List<string>() };
                }
            }

            private static void LogRewardIntervals()
            {
                LogsModule.Log("[RewardsTimer] Daily interval: " + SafeInterval(_dailyRewardData) + " seconds (24 hours)");
                LogsModule.Log("[RewardsTimer] Premium interval: " + SafeInterval(_dailyRewardData_PREMIUM) + " seconds (24 hours)");
                LogsModule.Log("[RewardsTimer] Epic interval: " + SafeInterval(_dailyRewardData_EPIC) + " seconds (24 hours)");
                LogsModule.Log("[RewardsTimer] Legendary interval: " + SafeInterval(_dailyRewardData_LEGENDARY) + " seconds (24 hours)");
            }

            /// <summary>
            /// Same floor as elsewhere: under 3600 seconds, or null data, reports 86400.
            /// </summary>
            private static int SafeInterval(DailyRewardData data)
            {
                int cooldown = data != null ? data.Cooldown : 0;
                return cooldown < 3600 ? 86400 : cooldown;
            }

            /// <summary>
            /// Returns an empty list for blank JSON, a null result or a parse error, so the access
            /// checks never see null from here.
            /// </summary>
            private static List<string> SafeStringListFromJson(string json)
            {
                try
                {
                    return string.IsNullOrWhiteSpace(json) ? new List<string>() : fastJSON.JSON.ToObject<List<string>>(json) ?? new List<string>();
                }
                catch
                {
                    return new List<string>();
                }
            }

            /// <summary>
            /// Resets progress when the synced reward set's Name differs from the stored ID. The
            /// claimed day becomes 0 and the time -99999999, both in the fields and in the player's
            /// custom data. Null data is treated as a default set named "Default".
            /// </summary>
            private static void SyncRewardState(DailyRewardData data, ref string currentId, ref int currentTaken, ref int currentTime, string idKey, string takenKey, string timeKey)
            {
                if (data == null) { data = new DailyRewardData(); }
                if (data.Name != currentId)
                {
                    currentId = data.Name;
                    currentTaken = 0;
                    currentTime = -99999999;
                    Player.m_localPlayer.m_customData[idKey] = currentId;
                    Player.m_localPlayer.m_customData[takenKey] = "0";
                    Player.m_localPlayer.m_customData[timeKey] = "-99999999";
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNet_Awake_Patch
        {
            /// <summary>
            /// Makes sure the config folder structure exists whenever the network object is
            /// created, on server and client alike.
            /// </summary>
            private static void Postfix(ZNet __instance)
            {
                EvtavelPaths.EnsureFreshStructure();
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class ZnetSync
        {
            /// <summary>
            /// Server only: builds the eight-part reward package for the connecting peer. The write
            /// order must match the read order in AcceptDailyRewardPackage.
            /// </summary>
            private static void Postfix(ZRpc rpc)
            {
                if (IsServer)
                {
                    ZNetPeer peer = ValheimCompat.GetPeer(rpc);

                    if (peer != null)
                    {
                        EvtavelPaths.EnsureFreshStructure();

                        string adminJSON = fastJSON.JSON.ToJSON(SteamIdAccess.AdminUsers());
                        string premiumJSON = fastJSON.JSON.ToJSON(SteamIdAccess.PremiumUsers());
                        string epicJSON = fastJSON.JSON.ToJSON(SteamIdAccess.EpicUsers());
                        string legendaryJSON = fastJSON.JSON.ToJSON(SteamIdAccess.LegendaryUsers());

                        var pkg = new ZPackage();
                        pkg.Write(adminJSON);
                        pkg.Write(DailyLoginJSON);
                        pkg.Write(premiumJSON);
                        pkg.Write(DailyLoginJSON_PREMIUM);
                        pkg.Write(epicJSON);
                        pkg.Write(DailyLoginJSON_EPIC);
                        pkg.Write(legendaryJSON);
                        pkg.Write(DailyLoginJSON_LEGENDARY);
                        pkg.Compress(CompressionLevel.Optimal);

                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "WeltaFen Accept", pkg);
                    }
                }
            }
        }
        #endregion

    }
}
