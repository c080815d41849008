/*
 * Plugin entry point shared by server and client, holding the file-backed state and the reload
 * wiring. Awake tells a headless server apart by its null graphics device. The server reads the
 * shop, token, one-time purchase, kit and daily reward files and watches its config folder; a
 * client builds the rewards UI and loads reward icons from disk. When a watched file changes,
 * DataChanged schedules the matching reload, which re-reads the file and pushes fresh data to
 * every connected peer. The static fields hold the server's token and purchase dictionaries and
 * the client's synced rewards, access lists and per-tier claim progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.UI.Button;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Splatform;
using HarmonyLib;
using TMPro;
using System.Security.Cryptography;

namespace WeltaFen
{
    [BepInPlugin(GUID, "CalsafenServerRewards", VERSION)]
	public partial class WeltaFen : BaseUnityPlugin
	{
        private const string GUID = "WeltaFen";
        private const string VERSION = "420.100.4";

        private static ManualLogSource PluginLogger;
        private static WeltaFen _instance;
        private static AssetBundle asset;
        private static FileSystemWatcher fsw;
        private static ConfigEntry<KeyCode> Hotkey;
        /// <summary>
        /// Set by CheckUserID on clients. It becomes "ERROR" when the platform reports a blank ID.
        /// </summary>
        private static string _localUserID;

        /// <summary>
        /// Player custom-data keys for claim progress. Each tier has three: the reward set Name it
        /// belongs to, the last claim time and the last claimed day.
        /// </summary>
        private const string _lastRewardsID_Key = "Evtavel_SR_LastRewardsID";
        private const string _lastRewardsTime_Key = "Evtavel_SR_LastRewardsTime";
        private const string _lastRewardsTaken_Key = "Evtavel_SR_LastRewardsTaken";
        private const string _lastRewardsID_Key_PREMIUM = "Evtavel_SR_LastRewardsID_PREMIUM";
        private const string _lastRewardsTime_Key_PREMIUM = "Evtavel_SR_LastRewardsTime_PREMIUM";
        private const string _lastRewardsTaken_Key_PREMIUM = "Evtavel_SR_LastRewardsTaken_PREMIUM";
        private const string _lastRewardsID_Key_EPIC = "Evtavel_SR_LastRewardsID_EPIC";
        private const string _lastRewardsTime_Key_EPIC = "Evtavel_SR_LastRewardsTime_EPIC";
        private const string _lastRewardsTaken_Key_EPIC = "Evtavel_SR_LastRewardsTaken_EPIC";
        private const string _lastRewardsID_Key_LEGENDARY = "Evtavel_SR_LastRewardsID_LEGENDARY";
        private const string _lastRewardsTime_Key_LEGENDARY = "Evtavel_SR_LastRewardsTime_LEGENDARY";
        private const string _lastRewardsTaken_Key_LEGENDARY = "Evtavel_SR_LastRewardsTaken_LEGENDARY";

        /// <summary>
        /// False until the first balance arrives, so the initial sync does not count as earned
        /// tokens.
        /// </summary>
        private static bool _tokenSyncReceived = false;

        private static string ShopPath;
        private static string TokensPath;
        private static string TokensControlPath;
        private static string ShopJSON;
        private static string OneTimePurchasesPath;

        private static ConfigEntry<int> HourTokensAmount;

        private static string DailyLoginPath;
        private static string DailyLoginJSON;
        private static string DailyLoginPath_PREMIUM;
        private static string DailyLoginJSON_PREMIUM;
        private static string DailyLoginPath_EPIC;
        private static string DailyLoginPath_LEGENDARY;

        private static string _currentRewardID = "NONE";
        /// <summary>
        /// Far-past claim time. With any cooldown below about 100 million seconds, the elapsed time
        /// from it exceeds the cooldown, so the first claim is open.
        /// </summary>
        private static int _currentRewardTime = -99999999;
        private static int _currentTakenReward = 0;
        private static string _currentRewardID_PREMIUM = "NONE";
        private static int _currentRewardTime_PREMIUM = -99999999;
        private static int _currentTakenReward_PREMIUM = 0;
        private static string _currentRewardID_EPIC = "NONE";
        private static int _currentRewardTime_EPIC = -99999999;
        private static int _currentTakenReward_EPIC = 0;
        private static string _currentRewardID_LEGENDARY = "NONE";
        private static int _currentRewardTime_LEGENDARY = -99999999;
        private static int _currentTakenReward_LEGENDARY = 0;

        /// <summary>
        /// The client's last balance as pushed by the server through "Evtavel_Shop Tokens".
        /// </summary>
        private static int MyTokens = 0;
        /// <summary>
        /// Server-side balances keyed by the peer host name, persisted to PlayerTokens.json.
        /// </summary>
        private static Dictionary<string, int> _playerTokens = new Dictionary<string, int>();
        private static ShopData _shopData = new ShopData();
        /// <summary>
        /// Server-side record of user ID to the names of one-time slots already bought, persisted
        /// to OneTimePurchases.data.
        /// </summary>
        private static Dictionary<string, List<string>> _oneTimePurchases = new Dictionary<string, List<string>>();
        /// <summary>
        /// Client-side sprites loaded from the Icons/Rewards folder, keyed by file name without its
        /// extension.
        /// </summary>
        private static Dictionary<string, Sprite> ShopIcons = new Dictionary<string, Sprite>();

        private static DailyRewardData _dailyRewardData = new DailyRewardData();
        private static DailyRewardData _dailyRewardData_PREMIUM = new DailyRewardData();
        private static DailyRewardData _dailyRewardData_EPIC = new DailyRewardData();
        private static string DailyLoginJSON_EPIC = "{}";
        private static DailyRewardData _dailyRewardData_LEGENDARY = new DailyRewardData();
        private static string DailyLoginJSON_LEGENDARY = "{}";

        private static List<string> _adminUsers = new List<string>();
        private static List<string> _premiumUsers = new List<string>();
        private static List<string> _epicUsers = new List<string>();
        private static List<string> _legendaryUsers = new List<string>();

        /// <summary>
        /// True when there is no graphics device, as on a dedicated headless server.
        /// </summary>
        private static bool IsServer
        {
            get { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
        }

        internal static string CurrentUserID
        {
            get { return _localUserID; }
        }

        /// <summary>
        /// Shared setup runs first: external assets, redeem and admin systems, the asset bundle,
        /// the hotkey and the token item. After that the server and client paths split. Harmony
        /// patches are applied last, after every static field they read has been set.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            PluginLogger = Logger;
            ExternalAssetSystem.Init();
            RedeemSystem.Init(this);
            AdminSuite.Init();
            asset = GetAssetBundle("weltafen");
            Hotkey = Config.Bind("Hotkeys", "Open Shop", KeyCode.F9, "Open the shop menu");
            // Registers the bundle's ServerTokens prefab as an item. This is the item the
            // inventory right-click patch converts into tokens.
            ItemManager.Item serverTokens = new ItemManager.Item(asset.LoadAsset<GameObject>("ServerTokens"));
            serverTokens.Configurable = ItemManager.Configurability.Disabled;
            EvtavelPaths.EnsureFreshStructure();

            if (IsServer)
            {
                InitServerSide();
                InitShopServerSide();
                if (ReleasePolicy.AutomaticDeliveryEnabled)
                {
                    EvtavelSupportGrantStore.Initialize();
                }
                InitKitsServer();
                LogsModule.Init();
                // Watches the whole config folder, including subfolders. The SynchronizingObject
                // delivers events through BepInEx's threading helper instead of the watcher's own
                // thread.
                fsw = new FileSystemWatcher(Path.Combine(Paths.ConfigPath, GUID))
                {
                    Filter = "*.*",
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                fsw.Changed += DataChanged;
                print("[Leaderboard] FSW started");
            }
            else
            {
                RewardsUI.Init();
                string iconsPath = Path.Combine(EvtavelPaths.AssetsRoot, "Icons", "Rewards");
                if (!Directory.Exists(iconsPath))
                {
                    Directory.CreateDirectory(iconsPath);
                }
                foreach (string file in Directory.GetFiles(iconsPath))
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        Texture2D texture = new Texture2D(2, 2);
                        // LoadImage replaces the 2x2 placeholder with the file's real size. A file
                        // that fails to load is printed and skipped. Two files with the same name
                        // but different extensions make Add throw, and the same catch handles
                        // that.
                        texture.LoadImage(bytes);
                        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.zero);
                        ShopIcons.Add(Path.GetFileNameWithoutExtension(file), sprite);
                    }
                    catch (Exception e)
                    {
                        print(e);
                    }
                }
            }

            new Harmony(GUID).PatchAll();
        }

        /// <summary>
        /// Binds the hourly amount, creates any missing data files as empty, and loads tokens and
        /// one-time purchases. An empty file is replaced by a serialized empty dictionary. It then
        /// parses the shop file.
        /// </summary>
        private static void InitShopServerSide()
        {
            HourTokensAmount = _instance.Config.Bind("Shop", "HourTokensAmount", 10, "How many tokens you get per hour");
            ShopPath = Path.Combine(Paths.ConfigPath, GUID, "ShopData.cfg");
            TokensPath = Path.Combine(Paths.ConfigPath, GUID, "PlayerTokens.json");
            TokensControlPath = Path.Combine(Paths.ConfigPath, GUID, "AddTokensToPlayer.txt");
            OneTimePurchasesPath = Path.Combine(Paths.ConfigPath, GUID, "OneTimePurchases.data");

            if (!Directory.Exists(Path.GetDirectoryName(ShopPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ShopPath));
            }
            if (!File.Exists(ShopPath))
            {
                File.Create(ShopPath).Dispose();
            }
            if (!File.Exists(TokensPath))
            {
                File.Create(TokensPath).Dispose();
            }
            if (!File.Exists(TokensControlPath))
            {
                File.Create(TokensControlPath).Dispose();
            }
            if (!File.Exists(OneTimePurchasesPath))
            {
                File.Create(OneTimePurchasesPath).Dispose();
            }

            if (!string.IsNullOrEmpty(File.ReadAllText(TokensPath)))
            {
                _playerTokens = fastJSON.JSON.ToObject<Dictionary<string, int>>(File.ReadAllText(TokensPath));
            }
            else
            {
                SaveTokens();
            }

            if (!string.IsNullOrEmpty(File.ReadAllText(OneTimePurchasesPath)))
            {
                _oneTimePurchases = fastJSON.JSON.ToObject<Dictionary<string, List<string>>>(File.ReadAllText(OneTimePurchasesPath));
            }
            else
            {
                SaveOneTimePurchases();
            }

            ReadShopData();
        }

        private static void SaveOneTimePurchases()
        {
            File.WriteAllText(OneTimePurchasesPath, fastJSON.JSON.ToJSON(_oneTimePurchases));
        }

        /// <summary>
        /// Rewrites the whole token file from memory on each call.
        /// </summary>
        private static void SaveTokens()
        {
            File.WriteAllText(TokensPath, fastJSON.JSON.ToNiceJSON(_playerTokens));
        }

        internal static bool IsDedicatedServerForSupport()
        {
            return IsServer;
        }

        /// <summary>
        /// Server only, with a valid 64-bit ID. An unknown user reports 0 and still returns true.
        /// </summary>
        internal static bool TryGetSupportTokenBalance(string steamId64, out int balance)
        {
            balance = 0;
            if (!IsServer || string.IsNullOrWhiteSpace(TokensPath) || !SteamIdAccess.IsValidSteamId64(steamId64))
            {
                return false;
            }
            if (!_playerTokens.TryGetValue(steamId64, out balance))
            {
                balance = 0;
            }
            return true;
        }

        /// <summary>
        /// Sets an exact, non-negative balance, saves it, and pushes it to the player if they are
        /// connected. An exception is returned as the error text instead of being thrown.
        /// </summary>
        internal static bool TrySetSupportTokenBalance(string steamId64, int balance, out string error)
        {
            error = "";
            if (!IsServer || balance < 0 || string.IsNullOrWhiteSpace(TokensPath) || !SteamIdAccess.IsValidSteamId64(steamId64))
            {
                error = "Token store is unavailable.";
                return false;
            }
            try
            {
                _playerTokens[steamId64] = balance;
                SaveTokens();
                if (SteamIdentity.TryFindPeer(steamId64, out ZNetPeer peer))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Tokens", balance);
                }
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Format: a header "[Name=Cost=Color=OneTime(=Icon)]" followed by "Prefab,Amount" lines.
        /// For example, "[Starter=50=yellow=true]" with "Wood,10" defines a one-time slot costing
        /// 50 that gives ten Wood. Headers with fewer than four parts are ignored, so their item
        /// lines attach to the previous slot.
        /// </summary>
        private static void ReadShopData()
        {
            _shopData = new ShopData();
            string[] lines = File.ReadAllLines(ShopPath);
            ShopData.ShopSlot slot = null;

            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) { continue; }

                if (lines[i].StartsWith("#")) { continue; }

                if (lines[i].StartsWith("["))
                {
                    string[] split = lines[i].Replace("[", "").Replace("]", "").Split('=');
                    if (split.Length >= 4)
                    {
                        slot = new ShopData.ShopSlot();
                        slot.Name = split[0];
                        slot.Cost = int.Parse(split[1]);
                        slot.Color = split[2];
                        slot.OneTime = bool.Parse(split[3]);
                        if (split.Length > 4)
                        {
                            slot.icon = split[4];
                        }
                        _shopData.ShopSlots.Add(slot);
                    }
                }
                else
                {
                    // Spaces are removed before splitting, and only lines with exactly two parts
                    // become items.
                    string[] split = lines[i].Replace(" ", "").Split(',');
                    if (split.Length == 2)
                    {
                        ShopData.ShopSlot.ShopItem item = new ShopData.ShopSlot.ShopItem();
                        item.Prefab = split[0];
                        item.Amount = int.Parse(split[1]);
                        slot.Items.Add(item);
                    }
                }
            }

            ShopJSON = fastJSON.JSON.ToNiceJSON(_shopData);
        }

        /// <summary>
        /// Re-reads the shop file and sends one compressed package to every connected peer.
        /// </summary>
        private static void OnShopChange()
        {
            print("[Evtavel ServerRewards] Shop Changed. Sending to all players.");

            ReadShopData();

            ZPackage pkg = new ZPackage();
            pkg.Write(ShopJSON);
            pkg.Compress(CompressionLevel.Optimal);

            foreach (ZNetPeer peer in ValheimCompat.GetPeers())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Accept", pkg);
            }
        }

        /// <summary>
        /// Applies a single "userID amount" command from AddTokensToPlayer.txt. For example,
        /// "7656... 25" adds 25 tokens. Any line without exactly one space is discarded.
        /// </summary>
        private static void OnTokensChange()
        {
            if (ZNet.instance == null) { return; }

            string text = File.ReadAllText(TokensControlPath);
            if (string.IsNullOrEmpty(text)) { return; }

            string[] split = text.Split(' ');
            // The file is emptied before the command is applied. That write raises another Changed
            // event, whose run finds empty text and returns.
            File.WriteAllText(TokensControlPath, string.Empty);

            if (split.Length == 2)
            {
                string userID = split[0];
                int amount = int.Parse(split[1]);

                if (_playerTokens.ContainsKey(userID))
                {
                    _playerTokens[userID] += amount;
                    // The balance is clamped at zero. For example, 5 plus -10 becomes 0, and a new
                    // user given -10 starts at 0.
                    _playerTokens[userID] = Mathf.Clamp(_playerTokens[userID], 0, int.MaxValue);
                }
                else
                {
                    _playerTokens.Add(userID, Mathf.Clamp(amount, 0, int.MaxValue));
                }

                LogsModule.Log($"Added {amount} tokens to {userID}. Current balance: {_playerTokens[userID]} (Admin File)");
                SaveTokens();

                // Pushes the new balance only when the user is connected.
                ZNetPeer peer = ZNet.instance.GetPeerByHostName(userID);
                if (peer != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "Evtavel_Shop Tokens", _playerTokens[userID]);
                }
            }
        }

        /// <summary>
        /// Reloads external assets and re-reads every tab icon, so replaced icon files take effect
        /// without a restart.
        /// </summary>
        internal static void ReloadExternalAssetsFromAdmin()
        {
            ExternalAssetSystem.Reload();
            RewardsUI.RefreshExternalIcons();
        }

        /// <summary>
        /// Re-reads the four access lists locally and refreshes admin tab visibility. A failure is
        /// logged and the previous lists are kept.
        /// </summary>
        internal static void RefreshAccessAfterAdminEdit()
        {
            try
            {
                _adminUsers = SteamIdAccess.AdminUsers();
                _premiumUsers = SteamIdAccess.PremiumUsers();
                _epicUsers = SteamIdAccess.EpicUsers();
                _legendaryUsers = SteamIdAccess.LegendaryUsers();
                RewardsUI.RefreshAdminTabVisibility();
            }
            catch (Exception e)
            {
                LogsModule.Log("Failed to refresh access lists after admin edit: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the platform's local user ID, substitutes "ERROR" when it is blank, and updates
        /// admin tab visibility for the new ID.
        /// </summary>
        private static void CheckUserID()
        {
            _localUserID = PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.m_userID;
            if (string.IsNullOrWhiteSpace(_localUserID))
            {
                _localUserID = "ERROR";
            }
            print("User ID found: " + _localUserID);
            RewardsUI.RefreshAdminTabVisibility();
        }

        private void DataChanged(object sender, FileSystemEventArgs e)
        {
            // Only Changed events are handled, and only once a ZNetScene exists. Each event
            // schedules its own delayed run, so a save that raises several events also reloads
            // several times.
            if (e.ChangeType != WatcherChangeTypes.Changed || !ValheimCompat.Exists(ZNetScene.instance)) { return; }

            switch (Path.GetFileName(e.Name))
            {
                case "ShopData.cfg":
                    DelayedAction(OnShopChange, 3f);
                    break;
                case "DailyRewardsData.cfg":
                case "DailyRewardsData_PREMIUM.cfg":
                case "DailyRewardsData_EPIC.cfg":
                case "DailyRewardsData_LEGENDARY.cfg":
                case "AdminUsers.cfg":
                case "PremiumUsers.cfg":
                case "EpicUsers.cfg":
                case "LegendaryUsers.cfg":
                    DelayedAction(OnRewardsChange, 3f);
                    break;
                case "AddTokensToPlayer.txt":
                    DelayedAction(OnTokensChange, 1f);
                    break;
                case "KitsData.cfg":
                    DelayedAction(OnKitsChange, 3f);
                    break;
            }
        }

        /// <summary>
        /// Uses real time, so the delay is not affected by game time scaling.
        /// </summary>
        private static IEnumerator DelayedActionRoutine(Action action, float time)
        {
            yield return new WaitForSecondsRealtime(time);
            action?.Invoke();
        }

        private static void DelayedAction(Action action, float time = 3f)
        {
            if (action != null)
            {
                _instance.StartCoroutine(DelayedActionRoutine(action, time));
            }
        }

        /// <summary>
        /// Escape hides the rewards window when it is open and also closes Menu.instance if there
        /// is one. The hotkey, F9 by default, opens it on the Daily page.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && RewardsUI.IsVisible())
            {
                RewardsUI.Hide();
                Menu menu = Menu.instance;
                if (menu != null)
                {
                    menu.OnClose();
                }
            }

            if (Input.GetKeyDown(Hotkey.Value))
            {
                RewardsUI.Show();
            }
        }

        /// <summary>
        /// Single throws unless exactly one embedded resource name ends with the given file name.
        /// </summary>
        private static AssetBundle GetAssetBundle(string filename)
        {
            System.Reflection.Assembly execAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));
            using (Stream stream = execAssembly.GetManifestResourceStream(resourceName))
            {
                return AssetBundle.LoadFromStream(stream);
            }
        }

        /// <summary>
        /// Only Daily and Premium are read at start. Epic and Legendary keep their "{}" JSON until
        /// OnRewardsChange replaces it with empty data.
        /// </summary>
        private static void InitServerSide()
        {
            DailyLoginPath = EvtavelPaths.DailyConfigPath;
            EnsureDailyRewardFile(DailyLoginPath, "Daily");
            ReadDailyLogin();

            DailyLoginPath_PREMIUM = EvtavelPaths.PremiumConfigPath;
            EnsureDailyRewardFile(DailyLoginPath_PREMIUM, "Premium");
            ReadDailyLogin_PREMIUM();
        }

        private static void ReadDailyLogin()
        {
            _dailyRewardData = ReadDailyRewardFile(DailyLoginPath, "Daily");
            EvtavelPaths.LogConfigStatus("Daily", DailyLoginPath, _dailyRewardData != null && _dailyRewardData.Rewards != null ? _dailyRewardData.Rewards.Count : 0);
            DailyLoginJSON = fastJSON.JSON.ToJSON(_dailyRewardData);
        }

        private static void ReadDailyLogin_PREMIUM()
        {
            _dailyRewardData_PREMIUM = ReadDailyRewardFile(DailyLoginPath_PREMIUM, "Premium");
            EvtavelPaths.LogConfigStatus("Premium", DailyLoginPath_PREMIUM, _dailyRewardData_PREMIUM != null && _dailyRewardData_PREMIUM.Rewards != null ? _dailyRewardData_PREMIUM.Rewards.Count : 0);
            DailyLoginJSON_PREMIUM = fastJSON.JSON.ToJSON(_dailyRewardData_PREMIUM);
        }

        private static void ReadDailyLogin_EPIC()
        {
            _dailyRewardData_EPIC = new DailyRewardData();
            DailyLoginJSON_EPIC = fastJSON.JSON.ToJSON(_dailyRewardData_EPIC);
        }

        private static void ReadDailyLogin_LEGENDARY()
        {
            _dailyRewardData_LEGENDARY = new DailyRewardData();
            DailyLoginJSON_LEGENDARY = fastJSON.JSON.ToJSON(_dailyRewardData_LEGENDARY);
        }

        /// <summary>
        /// Reads a tier through EvtavelDailyDataService and converts it to the synced form. At most
        /// 28 rewards are kept, each as a CSV line, with null entries written as empty strings.
        /// </summary>
        private static DailyRewardData ReadDailyRewardFile(string path, string fallbackName)
        {
            EvtavelUiRewardTier tier =
                string.Equals(fallbackName, "Premium", StringComparison.OrdinalIgnoreCase) ? EvtavelUiRewardTier.Premium :
                string.Equals(fallbackName, "Epic", StringComparison.OrdinalIgnoreCase) ? EvtavelUiRewardTier.Epic :
                string.Equals(fallbackName, "Legendary", StringComparison.OrdinalIgnoreCase) ? EvtavelUiRewardTier.Legendary :
                EvtavelUiRewardTier.Daily;

            EvtavelDailyDataService.Load(tier);
            EvtavelDailyDataService.DailyData config = EvtavelDailyDataService.Get(tier);
            DailyRewardData data = new DailyRewardData { Name = config.Name, Cooldown = config.Cooldown, Rewards = new List<string>() };
            if (config.Rewards != null)
            {
                data.Rewards.AddRange(config.Rewards.Take(28).Select(r => r != null ? r.ToCsv() : ""));
            }
            return data;
        }

        /// <summary>
        /// Creates the folder if needed. Only a missing or empty file is filled with a default set:
        /// a header "&lt;Category&gt;,86400" followed by 28 lines of "Wood,1".
        /// </summary>
        private static void EnsureDailyRewardFile(string path, string category)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (File.Exists(path) && File.ReadAllLines(path).Length != 0)
            {
                return;
            }

            LogsModule.Log("[ServerRewards Config] Missing " + category + " path: " + path);
            EvtavelPaths.EnsureTextFile(path, category + ",86400" + Environment.NewLine + string.Join(Environment.NewLine, Enumerable.Repeat("Wood,1", 28)) + Environment.NewLine);
        }

        /// <summary>
        /// Ensures the folder structure, re-reads all four tiers and the access lists, and sends
        /// every connected peer its own freshly compressed package, in the order
        /// AcceptDailyRewardPackage reads.
        /// </summary>
        private static void OnRewardsChange()
        {
            print("[Evtavel ServerRewards] Rewards Changed. Sending to all players.");

            EvtavelPaths.EnsureFreshStructure();
            ReadDailyLogin();
            ReadDailyLogin_PREMIUM();
            ReadDailyLogin_EPIC();
            ReadDailyLogin_LEGENDARY();

            string adminJSON = fastJSON.JSON.ToJSON(SteamIdAccess.AdminUsers());
            string premiumJSON = fastJSON.JSON.ToJSON(SteamIdAccess.PremiumUsers());
            string epicJSON = fastJSON.JSON.ToJSON(SteamIdAccess.EpicUsers());
            string legendaryJSON = fastJSON.JSON.ToJSON(SteamIdAccess.LegendaryUsers());

            foreach (ZNetPeer peer in ValheimCompat.GetPeers())
            {
                ZPackage pkg = new ZPackage();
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

        /// <summary>
        /// Synced reward set. Name identifies the set, and a change of Name resets claim progress.
        /// Cooldown is in seconds, and each reward is a "Prefab,Amount[,Quality[,Variant]]" line.
        /// </summary>
        public class DailyRewardData
        {
            public string Name = "Default";
            public int Cooldown = 86400;
            public List<string> Rewards = new List<string>();
        }

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class FejdStartup_Awake_Patch
        {
            /// <summary>
            /// Clients read their user ID at the start screen and again in ZNet.Start, so the ID is
            /// fresh when a connection begins.
            /// </summary>
            private static void Postfix()
            {
                if (!IsServer)
                {
                    print("Searching User ID...");
                    CheckUserID();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Start")]
        private static class ZNet_Start_Patch
        {
            private static void Postfix()
            {
                if (!IsServer)
                {
                    print("Searching User ID...");
                    CheckUserID();
                }
            }
        }
    }
}
