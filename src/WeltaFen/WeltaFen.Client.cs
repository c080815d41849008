/*
 * Builds the client side of the rewards window. Harmony patches hook it into the game's tooltip,
 * input-visibility and inventory code, and Init connects the EvtavelRewardsUIRoot screen to
 * delegates in this class. The rest renders daily and premium reward grids, kit pack cards and
 * placeholder pages, and carries out claims. Claim progress lives in the outer class's static
 * fields (_currentTakenReward, _currentRewardTime and their tier twins). A claim re-checks the
 * cooldown, writes those fields and the player's custom data, spawns the item and reopens the
 * page. Purchases only send a request to the server; the items arrive later through the shop
 * response RPC.
 */
namespace WeltaFen
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Collections;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using UnityEngine.Events;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using Splatform;
    using static UnityEngine.UI.Button;
    using TMPro;
    using GUIFramework;


    public partial class WeltaFen : BaseUnityPlugin
    {
        #region RewardsPage
        /// <summary>
        /// Static holder for the rewards window's UI references and rendering code. Nothing here is
        /// per-instance, so references and logged-error sets persist for the whole session. Page
        /// renderers clear the previous page through Default() before drawing, so page contents
        /// never stack.
        /// </summary>
        private static class RewardsUI
        {
            private static GameObject UI;

            private static GameObject ServerRewards_DailyElement;
            private static GameObject ServerRewards_WeeklyElement;
            private static GameObject ServerShop_Element;

            /// <summary>
            /// Tab images recoloured by index. Default() resets indexes 0 to 2 to white, and the
            /// renderers tint one of them green: 0 for the store, 1 for daily and 2 for premium.
            /// The list must therefore hold at least three images before any page renders.
            /// </summary>
            private static List<Image> ToDropColor = new List<Image>(8);

            /// <summary>
            /// Parent of the reward cards. Default() destroys all its children, and
            /// EnsureRewardGridLayout adds or reuses a grid on it.
            /// </summary>
            private static Transform DailyRewards_Content;
            /// <summary>
            /// Parent of the kit pack cards. It is cleared by Default() and laid out by
            /// EnsureKitPacksGridLayout.
            /// </summary>
            private static Transform Shop_Content;
            /// <summary>
            /// Shared header text. It is also the font source for every Text created in this class,
            /// with built-in Arial used when it is null.
            /// </summary>
            public static Text Header;

            /// <summary>
            /// Page registry with case-insensitive keys, so "store" and "Store" reach the same
            /// entry. RegisterPages clears and refills it.
            /// </summary>
            private static readonly Dictionary<string, RewardsPageBase> Pages = new Dictionary<string, RewardsPageBase>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Player tabs and admin tabs are kept apart so that RefreshAdminTabVisibility can show
            /// or hide the admin ones as a group. Default, SetActiveTab and RefreshExternalIcons
            /// walk both lists.
            /// </summary>
            private static readonly List<TabButton> PlayerTabs = new List<TabButton>();
            private static readonly List<TabButton> AdminTabs = new List<TabButton>();
            /// <summary>
            /// Empty full-size container that hosts the Redeem, Webhook and Admin pages. It is
            /// created hidden and is shown by those renderers after Default() has hidden it.
            /// </summary>
            private static PageContainer PlaceholderPageContainer;
            /// <summary>
            /// Keys already written by SafeLogOnce. A broken reward entry that is re-rendered on
            /// every page open therefore logs only the first time in a session.
            /// </summary>
            private static readonly HashSet<string> LoggedRenderErrors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// User IDs whose access roles LogAccessRolesOnce has already written.
            /// </summary>
            private static readonly HashSet<string> LoggedAccessRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private static IconRegistry Icons;
            private static Sprite DefaultTabIcon;
            /// <summary>
            /// The image whose sprite ApplyCustomTheme swaps, and the sprite it showed at capture
            /// time, which serves as the fallback and restore value.
            /// </summary>
            private static Image ThemeBackgroundImage;
            private static Sprite DefaultThemeBackgroundSprite;

            [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
            private static class UITooltip_OnHoverStart_Patch
            {
                /// <summary>
                /// Matches on the GameObject name. Unity names instantiated copies of
                /// ServerShop_Element "ServerShop_Element(Clone)", so only shop entries pass 1f to
                /// ValheimCompat.SetTooltipShowTimer; every other tooltip is left alone.
                /// </summary>
                private static void Postfix(UITooltip __instance)
                {
                    if (__instance.gameObject.name == "ServerShop_Element(Clone)")
                    {
                        ValheimCompat.SetTooltipShowTimer(__instance, 1f);
                    }
                }
            }

            [HarmonyPatch(typeof(TextInput), "IsVisible")]
            private static class TextInput_IsVisible_Patch
            {
                /// <summary>
                /// The OR keeps a true result from the game and adds true whenever the rewards
                /// window is open. Any code that asks TextInput.IsVisible then treats the window
                /// like an open text input.
                /// </summary>
                private static void Postfix(ref bool __result)
                {
                    __result |= IsVisible();
                }
            }

            [HarmonyPatch(typeof(StoreGui), "IsVisible")]
            private static class StoreGui_IsVisible_Patch
            {
                /// <summary>
                /// Same OR as the TextInput patch, so StoreGui.IsVisible also reports true while
                /// the rewards window is open.
                /// </summary>
                private static void Postfix(ref bool __result)
                {
                    __result |= IsVisible();
                }
            }

            [HarmonyPatch(typeof(InventoryGui), "Awake")]
            private static class InventoryGui_Awake_Patch
            {
                /// <summary>
                /// initializedInstance is the InventoryGui whose tooltip prefab has already been
                /// copied, and scheduledInstance is one that has a retry coroutine running.
                /// Together they stop a repeated Awake on the same object from starting a second
                /// copy or a second coroutine.
                /// </summary>
                private static InventoryGui initializedInstance;
                private static InventoryGui scheduledInstance;

                private static void Postfix(InventoryGui __instance)
                {
                    try
                    {
                        // A headless server has no inventory UI to integrate with.
                        if (WeltaFen.IsServer)
                        {
                            return;
                        }

                        if (__instance == null)
                        {
                            SafeInventoryGuiLog("[RewardsUI] InventoryGui integration skipped: InventoryGui instance is null.");
                            return;
                        }

                        if (initializedInstance == __instance)
                        {
                            SafeInventoryGuiLog("[RewardsUI] InventoryGui integration already initialized; skipping.");
                            return;
                        }

                        if (scheduledInstance == __instance)
                        {
                            return;
                        }

                        // Set before the coroutine starts, so a second Awake for the same instance
                        // returns at the check above.
                        scheduledInstance = __instance;
                        SafeInventoryGuiLog("[RewardsUI] InventoryGui not ready; deferring initialization.");
                        // The coroutine runs on the InventoryGui itself, so Unity stops the
                        // retries if that component's GameObject is destroyed.
                        __instance.StartCoroutine(DeferredInventoryGuiIntegration(__instance));
                    }
                    catch (Exception ex)
                    {
                        SafeInventoryGuiLog("[RewardsUI] InventoryGui integration failed safely: " + ex.GetType().Name + "/" + ex.Message);
                    }
                }

                private static IEnumerator DeferredInventoryGuiIntegration(InventoryGui instance)
                {
                    // Makes up to ten attempts, one frame apart, and the yield comes first, so the
                    // earliest try is the frame after Awake. Only the last failure (attempt 9)
                    // logs its reason. Clearing scheduledInstance after the loop lets a later
                    // Awake schedule again.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        yield return null;

                        string reason;
                        try
                        {
                            // Unity's overloaded == also reports a destroyed InventoryGui as null,
                            // and that ends the retries.
                            if (instance == null)
                            {
                                SafeInventoryGuiLog("[RewardsUI] InventoryGui integration skipped: InventoryGui instance disappeared.");
                                scheduledInstance = null;
                                yield break;
                            }

                            if (TryInitializeInventoryGuiIntegration(instance, out reason))
                            {
                                initializedInstance = instance;
                                scheduledInstance = null;
                                SafeInventoryGuiLog("[RewardsUI] InventoryGui integration initialized successfully.");
                                yield break;
                            }

                            if (attempt == 9)
                            {
                                SafeInventoryGuiLog("[RewardsUI] InventoryGui integration skipped: " + reason);
                            }
                        }
                        catch (Exception ex)
                        {
                            SafeInventoryGuiLog("[RewardsUI] InventoryGui integration failed safely: " + ex.GetType().Name + "/" + ex.Message);
                            scheduledInstance = null;
                            yield break;
                        }
                    }

                    scheduledInstance = null;
                }

                /// <summary>
                /// Walks a chain of references and stops at the first missing one, naming it in
                /// reason. On success the shop element's UITooltip uses the same tooltip prefab as
                /// an item in the player inventory grid. ServerShop_Element has to be assigned
                /// first, or every attempt fails at that check.
                /// </summary>
                private static bool TryInitializeInventoryGuiIntegration(InventoryGui instance, out string reason)
                {
                    reason = "unknown missing reference";
                    if (instance == null)
                    {
                        reason = "InventoryGui instance is null";
                        return false;
                    }

                    if (ServerShop_Element == null)
                    {
                        reason = "ServerShop_Element is not available";
                        return false;
                    }

                    UITooltip serverShopTooltip = ServerShop_Element.GetComponent<UITooltip>();
                    if (serverShopTooltip == null)
                    {
                        reason = "ServerShop_Element UITooltip component is missing";
                        return false;
                    }

                    if (instance.m_playerGrid == null)
                    {
                        reason = "InventoryGui player grid is not available";
                        return false;
                    }

                    GameObject playerGridPrefab = instance.m_playerGrid.m_elementPrefab;
                    if (playerGridPrefab == null)
                    {
                        reason = "InventoryGui player grid element prefab is not available";
                        return false;
                    }

                    UITooltip playerGridTooltip = playerGridPrefab.GetComponent<UITooltip>();
                    if (playerGridTooltip == null)
                    {
                        reason = "InventoryGui player grid element UITooltip component is missing";
                        return false;
                    }

                    if (playerGridTooltip.m_tooltipPrefab == null)
                    {
                        reason = "InventoryGui tooltip prefab is not available";
                        return false;
                    }

                    // This copy is the only change made; every failing path above returns before
                    // touching anything.
                    serverShopTooltip.m_tooltipPrefab = playerGridTooltip.m_tooltipPrefab;
                    return true;
                }

                /// <summary>
                /// Falls back to Unity's Debug.Log with a plugin prefix if LogsModule.Log throws,
                /// so logging can never throw out of a Harmony patch.
                /// </summary>
                private static void SafeInventoryGuiLog(string message)
                {
                    try
                    {
                        LogsModule.Log(message);
                    }
                    catch
                    {
                        Debug.Log("[WeltaFen] " + message);
                    }
                }
            }

            /// <summary>
            /// Runs on clients from the plugin's Awake. The folder structure is ensured before the
            /// asset, pack and redeem services load. Header is read from EvtavelRewardsUIRoot only
            /// after its Init has run with the delegate context.
            /// </summary>
            public static void Init()
            {
                EvtavelPaths.EnsureFreshStructure();
                ExternalAssetSystem.Init();
                EvtavelRewardPackService.Load();
                EvtavelRedeemDataService.Load();
                EvtavelRewardsUIRoot.Init(BuildNewUiContext());
                Header = EvtavelRewardsUIRoot.HeaderText;
                LogsModule.Log("[Rewards UI] Legacy ServerRewardsUI prefab disconnected from active runtime path");
            }

            /// <summary>
            /// Gives the UI root callbacks rather than values. Tokens, for example, are read
            /// through a lambda on each call, so later AcceptTokens updates to MyTokens appear
            /// without rebuilding the context.
            /// </summary>
            private static EvtavelRewardsUIRoot.Context BuildNewUiContext()
            {
                return new EvtavelRewardsUIRoot.Context
                {
                    GetTokens = () => MyTokens,
                    IsAdmin = IsAdminUiVisible,
                    GetRewardTier = BuildTierView,
                    ClaimReward = ClaimTierFromNewUi,
                    PurchasePack = PurchaseRewardPackFromNewUi,
                    RenderRedeem = (root, header) => RedeemSystem.RenderPlayerPage(root, header)
                };
            }

            /// <summary>
            /// Builds the view model for one tier from the synced reward data and the local claim
            /// state. Daily's data, texts and open access are the starting values, so any tier not
            /// matched by the branches below keeps them.
            /// </summary>
            private static EvtavelRewardTierView BuildTierView(EvtavelUiRewardTier tier)
            {
                // A tier that ReleasePolicy does not support comes back locked, with only a
                // message and no rewards or timer.
                if (!ReleasePolicy.SupportsTier(tier.ToString()))
                {
                    return new EvtavelRewardTierView
                    {
                        Tier = tier,
                        HasAccess = false,
                        LockedMessage = "This reward tier has been removed."
                    };
                }

                // Picks the synced data for the tier. For tiers the account is not entitled to,
                // AcceptDailyRewardPackage has already stored a copy with an empty reward list.
                DailyRewardData synced = tier == EvtavelUiRewardTier.Premium ? _dailyRewardData_PREMIUM : tier == EvtavelUiRewardTier.Epic ? _dailyRewardData_EPIC : tier == EvtavelUiRewardTier.Legendary ? _dailyRewardData_LEGENDARY : _dailyRewardData;
                int currentTaken = _currentTakenReward;
                bool available = false;
                int remainingTime = 0;
                bool hasAccess = true;
                string lockedMessage = "";
                string title = "Daily Rewards";
                string description = "Claim one reward every 24 hours. Your progress is saved automatically.";

                if (tier == EvtavelUiRewardTier.Daily)
                {
                    available = CanTakeReward(out remainingTime);
                }
                else if (tier == EvtavelUiRewardTier.Premium)
                {
                    currentTaken = _currentTakenReward_PREMIUM;
                    available = CanTakeReward_PREMIUM(out remainingTime);
                    title = "Premium Rewards";
                    description = "Premium account rewards. Claim one reward every 24 hours.";
                    hasAccess = HasPremiumAccess(_localUserID);
                    lockedMessage = "Premium rewards are not available for this account.";
                }
                else if (tier == EvtavelUiRewardTier.Epic)
                {
                    currentTaken = _currentTakenReward_EPIC;
                    available = CanTakeTierReward(_dailyRewardData_EPIC, currentTaken, out remainingTime, "Epic");
                    title = "Epic Rewards";
                    description = "Epic account rewards. Claim one reward every 24 hours.";
                    hasAccess = HasEpicAccess(_localUserID);
                    lockedMessage = "Epic rewards are not available for this account.";
                }
                else if (tier == EvtavelUiRewardTier.Legendary)
                {
                    currentTaken = _currentTakenReward_LEGENDARY;
                    available = CanTakeTierReward(_dailyRewardData_LEGENDARY, currentTaken, out remainingTime, "Legendary");
                    title = "Legendary Rewards";
                    description = "Legendary account rewards. Claim one reward every 24 hours.";
                    hasAccess = HasLegendaryAccess(_localUserID);
                    lockedMessage = "Legendary rewards are not available for this account.";
                }

                // Always yields exactly 28 entries. Entries past 28 are cut, null entries become
                // empty strings, and short lists are padded with empty strings. For example, 20
                // configured rewards give 20 entries plus 8 blanks.
                List<string> rewardEntries = synced?.Rewards == null
                    ? new List<string>()
                    : synced.Rewards.Take(28).Select(r => r ?? "").ToList();

                while (rewardEntries.Count < 28) rewardEntries.Add("");
                // Called on every tier build, but it writes only once per user ID.
                LogAccessRolesOnce();

                return new EvtavelRewardTierView
                {
                    Tier = tier,
                    Title = title,
                    Description = description,
                    HasAccess = hasAccess,
                    LockedMessage = lockedMessage,
                    RawEntries = rewardEntries,
                    CurrentTaken = currentTaken,
                    Available = available,
                    RemainingSeconds = remainingTime
                };
            }

            /// <summary>
            /// Either source grants premium: SteamIdAccess, or the ID appearing in the
            /// _premiumUsers list synced from the server.
            /// </summary>
            private static bool HasPremiumAccess(string steamId)
            {
                return SteamIdAccess.HasPremium(steamId) || (_premiumUsers != null && _premiumUsers.Contains(steamId));
            }

            private static bool HasEpicAccess(string steamId)
            {
                return false;
            }

            private static bool HasLegendaryAccess(string steamId)
            {
                return false;
            }

            private static void LogAccessRolesOnce()
            {
                // A null ID becomes an empty string and is then rejected as blank. HashSet.Add
                // returning false means the roles for this ID were already logged.
                string steamId = _localUserID ?? "";
                if (string.IsNullOrWhiteSpace(steamId) || !LoggedAccessRoles.Add(steamId))
                {
                    return;
                }

                List<string> roles = new List<string>();
                if (IsAdminUiVisible()) roles.Add("Admin");
                if (HasPremiumAccess(steamId)) roles.Add("Premium");
                if (HasEpicAccess(steamId)) roles.Add("Epic");
                if (HasLegendaryAccess(steamId)) roles.Add("Legendary");

                LogsModule.Log("[Rewards] Access SteamID: " + steamId);
                LogsModule.Log("[Rewards] Access Roles: " + (roles.Count == 0 ? "None" : string.Join(" ", roles)));
            }

            /// <summary>
            /// Dispatches to the tier's claim method, which re-checks its own cooldown and may do
            /// nothing. The page is refreshed either way, so the card states always redraw after a
            /// click.
            /// </summary>
            private static void ClaimTierFromNewUi(EvtavelUiRewardTier tier, int day, string data)
            {
                if (!ReleasePolicy.SupportsTier(tier.ToString()))
                {
                    return;
                }

                if (tier == EvtavelUiRewardTier.Daily) TakeReward(day, data);
                else if (tier == EvtavelUiRewardTier.Premium) TakeRewards_PREMIUM(day, data);
                else if (tier == EvtavelUiRewardTier.Epic) TakeReward_EPIC(day, data);
                else if (tier == EvtavelUiRewardTier.Legendary) TakeReward_LEGENDARY(day, data);
                EvtavelRewardsUIRoot.RefreshCurrentPage();
            }

            /// <summary>
            /// Sends only the pack ID. The server's RPC_Buy looks it up, checks the price and the
            /// one-time rule, and answers on "Evtavel_Shop ResponceBuy". With no ZRoutedRpc
            /// instance the request is simply not sent.
            /// </summary>
            private static void PurchaseRewardPackFromNewUi(string packId)
            {
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC("Evtavel_Shop RequestBuy", packId);
            }

            /// <summary>
            /// Case-insensitive mapping from string to enum. "Store" and "KitPacks" both map to
            /// KitPacks, and any unknown or null ID falls back to Daily.
            /// </summary>
            private static EvtavelUiPageId MapPageId(string pageId)
            {
                if (string.Equals(pageId, "Store", StringComparison.OrdinalIgnoreCase) || string.Equals(pageId, "KitPacks", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.KitPacks;
                if (string.Equals(pageId, "Premium", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.Premium;
                if (string.Equals(pageId, "Epic", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.Epic;
                if (string.Equals(pageId, "Legendary", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.Legendary;
                if (string.Equals(pageId, "Redeem", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.Redeem;
                if (string.Equals(pageId, "Admin", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.Admin;
                if (string.Equals(pageId, "Webhook", StringComparison.OrdinalIgnoreCase)) return EvtavelUiPageId.Webhook;
                return EvtavelUiPageId.Daily;
            }

            /// <summary>
            /// Records the background image and its current sprite so ApplyCustomTheme has
            /// something to swap and restore. A failed lookup is only logged, and ApplyCustomTheme
            /// does nothing while the image is null.
            /// </summary>
            private static void CaptureThemeTargets()
            {
                try
                {
                    ThemeBackgroundImage = FindThemeBackgroundImage(UI.transform.Find("Canvas/MainTab"));
                    DefaultThemeBackgroundSprite = ThemeBackgroundImage != null ? ThemeBackgroundImage.sprite : null;
                }
                catch (Exception ex)
                {
                    LogsModule.Log("Custom Themes & Assets background target lookup failed: " + ex.Message);
                }
            }

            /// <summary>
            /// Breadth-first search of root and its descendants for an Image, in which a
            /// background-named image wins and otherwise the first acceptable image is used. A null
            /// root gives null, and so does a tree with no acceptable Image.
            /// </summary>
            private static Image FindThemeBackgroundImage(Transform root)
            {
                if (root == null)
                {
                    return null;
                }

                Image fallback = null;
                Queue<Transform> queue = new Queue<Transform>();
                queue.Enqueue(root);
                while (queue.Count > 0)
                {
                    Transform current = queue.Dequeue();
                    string name = current.name ?? "";
                    Image image = current.GetComponent<Image>();
                    if (image != null)
                    {
                        string normalized = name.ToLowerInvariant();
                        // Names are compared in lower case. A name containing "background", or
                        // exactly "bg", is returned at once unless it also contains "button". For
                        // example, "PanelBackground" is returned but "ButtonBackground" is passed
                        // over.
                        if ((normalized.Contains("background") || normalized == "bg") && !normalized.Contains("button"))
                        {
                            return image;
                        }

                        // Keeps the first image, in breadth-first order, whose name has none of
                        // "button", "icon" or "header". The root is checked before its children.
                        if (fallback == null && !normalized.Contains("button") && !normalized.Contains("icon") && !normalized.Contains("header"))
                        {
                            fallback = image;
                        }
                    }

                    foreach (Transform child in current)
                    {
                        queue.Enqueue(child);
                    }
                }

                return fallback;
            }

            /// <summary>
            /// Asks ExternalAssetSystem for this page's background, passing the captured default as
            /// the fallback. A null result leaves the current sprite in place. An exception is
            /// logged, and the default sprite is put back when both the image and the default are
            /// known.
            /// </summary>
            private static void ApplyCustomTheme(string pageId)
            {
                try
                {
                    if (ThemeBackgroundImage == null)
                    {
                        return;
                    }

                    Sprite sprite = ExternalAssetSystem.GetBackground(pageId, DefaultThemeBackgroundSprite);
                    if (sprite != null)
                    {
                        ThemeBackgroundImage.sprite = sprite;
                    }
                }
                catch (Exception ex)
                {
                    LogsModule.Log("Custom Themes & Assets background fallback for " + pageId + ": " + ex.Message);
                    if (ThemeBackgroundImage != null && DefaultThemeBackgroundSprite != null)
                    {
                        ThemeBackgroundImage.sprite = DefaultThemeBackgroundSprite;
                    }
                }
            }

            /// <summary>
            /// The order of these steps is needed. DefaultTabIcon must exist before the
            /// IconRegistry is built with it. Icons must be registered before the tab methods call
            /// Icons.Get. The container must exist before a page renders into it.
            /// </summary>
            private static void InitializePageFramework()
            {
                // The Find chains in this class assume the prefab layout under Canvas/MainTab, and
                // a missing path throws a NullReferenceException here.
                DefaultTabIcon = UI.transform.Find("Canvas/MainTab/Button_Shop/Image").GetComponent<Image>().sprite;
                Icons = new IconRegistry(DefaultTabIcon);
                RegisterIcons();
                CreatePlaceholderPageContainer();
                RegisterPages();
                RegisterExistingTabButtons();
                CreatePlayerPlaceholderTabs();
                CreateAdminTabs();
            }

            private static void RegisterIcons()
            {
                // The first three icons are taken from the sprites already on the prefab's
                // buttons, so those tabs look unchanged unless something re-registers them.
                Icons.Register("Store", UI.transform.Find("Canvas/MainTab/Button_Shop/Image").GetComponent<Image>().sprite);
                Icons.Register("Daily", UI.transform.Find("Canvas/MainTab/Button_Rewards/Image").GetComponent<Image>().sprite);
                Icons.Register("Premium", UI.transform.Find("Canvas/MainTab/Button_Rewards_PREMIUM/Image").GetComponent<Image>().sprite);
                // The remaining icons are registered from the plugin's embedded asset bundle
                // through RegisterOptionalAsset instead of from existing buttons.
                Icons.RegisterOptionalAsset(asset, "Epic", "Icon_Epic", "Epic", "Button_Epic");
                Icons.RegisterOptionalAsset(asset, "Legendary", "Icon_Legendary", "Legendary", "Button_Legendary");
                Icons.RegisterOptionalAsset(asset, "Redeem", "Icon_Redeem", "Redeem", "Button_Redeem");
                Icons.RegisterOptionalAsset(asset, "Admin", "Icon_Admin", "Admin", "Button_Admin");
                Icons.RegisterOptionalAsset(asset, "History", "Icon_History", "History", "Button_History");
                Icons.RegisterOptionalAsset(asset, "Webhook", "Icon_Webhook", "Webhook", "Button_Webhook");
                Icons.RegisterOptionalAsset(asset, "Settings", "Icon_Settings", "Settings", "Button_Settings");
            }

            private static void RegisterPages()
            {
                Pages.Clear();
                // The final argument is true only for Admin. The render lambdas ignore their
                // argument.
                Pages["Store"] = new DelegateRewardsPage("Store", "Evtavel Store", a => RenderStorePage(), false);
                Pages["Daily"] = new DelegateRewardsPage("Daily", "Daily Rewards", a => RenderDailyPage(), false);
                Pages["Premium"] = new DelegateRewardsPage("Premium", "Premium Rewards", a => RenderPremiumPage(), false);
                Pages["Redeem"] = new DelegateRewardsPage("Redeem", "Redeem", a => RenderRedeemPage(), false);
                Pages["Webhook"] = new DelegateRewardsPage("Webhook", "Webhook", a => RenderWebhookPage(), false);
                Pages["Admin"] = new DelegateRewardsPage("Admin", "Admin", a => RenderAdminPage(), true);
            }

            private static void RegisterExistingTabButtons()
            {
                PlayerTabs.Clear();
                RegisterExistingTab("Store", "Canvas/MainTab/Button_Shop");
                RegisterExistingTab("Daily", "Canvas/MainTab/Button_Rewards");
                RegisterExistingTab("Premium", "Canvas/MainTab/Button_Rewards_PREMIUM");
            }

            private static void RegisterExistingTab(string pageId, string path)
            {
                // pageId is captured by the click lambda, so each wrapped button opens its own
                // page through OpenPage.
                Button button = UI.transform.Find(path).GetComponent<Button>();
                Image image = button.transform.Find("Image").GetComponent<Image>();
                TabButton tab = new TabButton(pageId, button, image, Color.white, Color.green);
                tab.SetIcon(Icons.Get(pageId));
                tab.Bind(() => OpenPage(pageId));
                PlayerTabs.Add(tab);
            }

            private static void CreatePlayerPlaceholderTabs()
            {
                // Both extra player tabs are cloned from the Premium button, and each is placed
                // below the last tab already in PlayerTabs.
                GameObject premiumTemplate = UI.transform.Find("Canvas/MainTab/Button_Rewards_PREMIUM").gameObject;
                CreateTabClone(premiumTemplate, "Redeem", PlayerTabs, true);
                CreateTabClone(premiumTemplate, "Webhook", PlayerTabs, true);
            }

            private static void CreateAdminTabs()
            {
                // Visibility is decided once here from IsAdminUiVisible. RefreshAdminTabVisibility
                // corrects it later when the user ID or the access lists arrive.
                CreateTabClone(UI.transform.Find("Canvas/MainTab/Button_Rewards_PREMIUM").gameObject, "Admin", AdminTabs, IsAdminUiVisible(), "Admin");
            }

            /// <summary>
            /// Clones the template beside it and names it Button_&lt;pageId&gt;. It wraps the clone
            /// as a TabButton with the icon for iconKey, or pageId when iconKey is null. The clone
            /// is positioned below the list's last tab before being added, so the order of the
            /// calls fixes the vertical order of the tabs.
            /// </summary>
            private static void CreateTabClone(GameObject template, string pageId, List<TabButton> targetList, bool visible, string iconKey = null)
            {
                GameObject clone = UnityEngine.Object.Instantiate(template, template.transform.parent);
                clone.name = "Button_" + pageId;
                clone.SetActive(visible);
                Button button = clone.GetComponent<Button>();
                Image image = clone.transform.Find("Image").GetComponent<Image>();
                TabButton tab = new TabButton(pageId, button, image, Color.white, Color.green);
                tab.SetIcon(Icons.Get(iconKey ?? pageId));
                tab.Bind(() => OpenPage(pageId));
                PlaceTabAfterPrevious(clone.GetComponent<RectTransform>(), targetList);
                targetList.Add(tab);
            }

            private static void PlaceTabAfterPrevious(RectTransform tab, List<TabButton> targetList)
            {
                // With an empty list the clone keeps the template's own anchored position.
                if (targetList.Count == 0) { return; }
                RectTransform previous = targetList[targetList.Count - 1].Button.GetComponent<RectTransform>();
                RectTransform rewards = UI.transform.Find("Canvas/MainTab/Button_Rewards").GetComponent<RectTransform>();
                RectTransform premium = UI.transform.Find("Canvas/MainTab/Button_Rewards_PREMIUM").GetComponent<RectTransform>();
                // The step is the vertical gap between the Rewards and Premium buttons. For
                // example, Rewards at y -40 and Premium at y -100 give -60, so a tab placed after
                // one at -100 lands at -160.
                float spacing = premium.anchoredPosition.y - rewards.anchoredPosition.y;
                // If the two buttons share a y position (a gap under 1), the step becomes minus
                // the previous tab's height plus 8. A 50-high tab gives -58.
                if (Mathf.Abs(spacing) < 1f) { spacing = -Mathf.Abs(previous.rect.height + 8f); }
                tab.anchoredPosition = previous.anchoredPosition + new Vector2(0f, spacing);
            }

            /// <summary>
            /// Admin if SteamIdAccess grants it or the ID is in the server-synced _adminUsers list.
            /// The same test also controls admin logging in LogAccessRolesOnce.
            /// </summary>
            private static bool IsAdminUiVisible()
            {
                return SteamIdAccess.HasAdmin(_localUserID) || (_adminUsers != null && _adminUsers.Contains(_localUserID));
            }

            /// <summary>
            /// Called from CheckUserID, AcceptDailyRewardPackage and RefreshAccessAfterAdminEdit.
            /// Any exception is swallowed so those callers carry on.
            /// </summary>
            public static void RefreshAdminTabVisibility()
            {
                try
                {
                    foreach (TabButton tab in AdminTabs)
                    {
                        tab.Button.gameObject.SetActive(IsAdminUiVisible());
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Creates an empty RectTransform under MainTab with the DailyLogin panel's anchors and
            /// offsets, so placeholder pages fill the same area as the reward grid. It starts
            /// hidden.
            /// </summary>
            private static void CreatePlaceholderPageContainer()
            {
                Transform layoutTemplate = UI.transform.Find("Canvas/MainTab/DailyLogin");
                GameObject root = new GameObject("Evtavel_PageContainer", typeof(RectTransform));
                root.transform.SetParent(UI.transform.Find("Canvas/MainTab"), false);
                RectTransform rootRect = root.GetComponent<RectTransform>();
                RectTransform template = layoutTemplate.GetComponent<RectTransform>();
                rootRect.anchorMin = template.anchorMin;
                rootRect.anchorMax = template.anchorMax;
                rootRect.offsetMin = template.offsetMin;
                rootRect.offsetMax = template.offsetMax;
                PlaceholderPageContainer = new PageContainer(root);
                PlaceholderPageContainer.Hide();
            }

            private static void OpenPage(string pageId)
            {
                // Tab clicks and post-claim reopens go through the UI root's navigation, which
                // receives the enum from MapPageId.
                EvtavelRewardsUIRoot.NavigateTo(MapPageId(pageId));
            }

            private static void RenderPlaceholderPage(RewardsPageBase page)
            {
                // Default() hides the container, so it is shown again after the clear.
                Default();
                Header.text = page.Title;
                PlaceholderPageContainer.Show();
            }

            private static void RenderRedeemPage()
            {
                Default();
                Header.text = "Redeem";
                PlaceholderPageContainer.Show();
                // RedeemSystem draws into the placeholder container after Default() has emptied
                // the other panels.
                RedeemSystem.RenderPlayerPage(PlaceholderPageContainer.Root, Header);
            }

            private static void RenderWebhookPage()
            {
                Default();
                Header.text = "Webhook";
                PlaceholderPageContainer.Show();
                // The text panel is parented to the placeholder container.
                // ClearContentPolishObjects only clears DailyLogin and ServerShop, so this panel
                // is not removed by that step.
                CreateContentPanel(PlaceholderPageContainer.Root.transform, "Evtavel_Content_Webhook",
                    "Webhook Notifications\n\nWebhook notifications are managed by the server administrator.\n\nPossible event categories:\n- reward claims\n- redeemed codes\n- kit purchases\n- admin grants\n- server errors",
                    18, new Vector2(0.18f, 0.30f), new Vector2(0.82f, 0.68f), Vector2.zero, Vector2.zero);
            }

            private static void RenderAdminPage()
            {
                Default();
                Header.text = "Admin";
                PlaceholderPageContainer.Show();
                // AdminSuite renders the admin page into the placeholder container and receives
                // the shared header.
                AdminSuite.Render(PlaceholderPageContainer.Root, Header);
            }

            /// <summary>
            /// Highlights every tab, in both lists, whose PageId equals pageId ignoring case, and
            /// unhighlights the rest.
            /// </summary>
            private static void SetActiveTab(string pageId)
            {
                foreach (TabButton tab in PlayerTabs)
                {
                    tab.SetActive(string.Equals(tab.PageId, pageId, StringComparison.OrdinalIgnoreCase));
                }
                foreach (TabButton tab in AdminTabs)
                {
                    tab.SetActive(string.Equals(tab.PageId, pageId, StringComparison.OrdinalIgnoreCase));
                }
            }

            /// <summary>
            /// Re-reads each tab's icon from the registry by PageId, and does nothing before
            /// InitializePageFramework has created Icons. Admin tabs were created with iconKey
            /// "Admin", which matches their PageId.
            /// </summary>
            public static void RefreshExternalIcons()
            {
                if (Icons == null)
                {
                    return;
                }

                foreach (TabButton tab in PlayerTabs)
                {
                    tab.SetIcon(Icons.Get(tab.PageId));
                }
                foreach (TabButton tab in AdminTabs)
                {
                    tab.SetIcon(Icons.Get(tab.PageId));
                }
            }

            private static void OpenShop()
            {
                OpenPage("Store");
            }

            private static void OpenRewards()
            {
                OpenPage("Daily");
            }

            private static void OpenRewards_PREMIUM()
            {
                OpenPage("Premium");
            }

            /// <summary>
            /// Resets the window to a blank state. It hides the daily and shop panels and the
            /// placeholder container, clears the first three tab tints and all tab highlights,
            /// destroys the reward and shop cards, and removes "Evtavel_Content_" panels.
            /// </summary>
            private static void Default()
            {
                Transform panel = UI.transform.Find("Canvas/MainTab/DailyLogin");
                Transform shop = UI.transform.Find("Canvas/MainTab/ServerShop");
                panel.gameObject.SetActive(false);
                shop.gameObject.SetActive(false);
                ToDropColor[0].color = Color.white;
                ToDropColor[1].color = Color.white;
                ToDropColor[2].color = Color.white;
                if (PlaceholderPageContainer != null) { PlaceholderPageContainer.Hide(); }
                foreach (TabButton tab in PlayerTabs)
                {
                    tab.SetActive(false);
                }
                foreach (TabButton tab in AdminTabs)
                {
                    tab.SetActive(false);
                }
                // Unity's Destroy takes effect at the end of the frame. The old cards therefore
                // still exist while the next render adds new ones in the same frame.
                foreach (Transform item in DailyRewards_Content)
                {
                    UnityEngine.Object.Destroy(item.gameObject);
                }
                foreach (Transform item in Shop_Content)
                {
                    UnityEngine.Object.Destroy(item.gameObject);
                }
                ClearContentPolishObjects();
            }

            private static void RenderStorePage()
            {
                Default();
                ToDropColor[0].color = Color.green;
                // Rich-text header that shows the client's last known balance in yellow. It
                // reflects MyTokens only at render time.
                Header.text = $"Kit Packs\nTokens: <color=yellow>{MyTokens}</color>";
                UI.transform.Find("Canvas/MainTab/ServerShop").gameObject.SetActive(true);
                ShowKitPacksIntro();
                // Packs come from AdminSuite. A null or empty list shows a centred message panel
                // instead of cards.
                List<AdminSuite.PlayerRewardPackView> packs = AdminSuite.GetRewardPackViews();
                if (packs == null || packs.Count == 0)
                {
                    ShowShopMessage("No Kit Packs configured.");
                    return;
                }

                foreach (AdminSuite.PlayerRewardPackView pack in packs)
                {
                    CreateKitPackCard(pack);
                }
            }

            /// <summary>
            /// Builds one card as a vertical stack of fixed-height text lines followed by a button.
            /// Blank names, descriptions and statuses are replaced with default wording for
            /// display.
            /// </summary>
            private static void CreateKitPackCard(AdminSuite.PlayerRewardPackView pack)
            {
                EnsureKitPacksGridLayout();
                GameObject card = new GameObject("Evtavel_KitPackCard", typeof(RectTransform), typeof(Image));
                card.transform.SetParent(Shop_Content, false);
                Image cardImage = card.GetComponent<Image>();
                cardImage.color = new Color(0.080f, 0.035f, 0.020f, 0.92f);

                LayoutElement layout = card.AddComponent<LayoutElement>();
                layout.preferredWidth = 190f;
                layout.preferredHeight = 230f;
                VerticalLayoutGroup vertical = card.AddComponent<VerticalLayoutGroup>();
                vertical.childControlHeight = false;
                vertical.childForceExpandHeight = false;
                vertical.spacing = 5f;
                // The padding and the 190x230 preferred size match the cell size set by
                // EnsureKitPacksGridLayout.
                vertical.padding = new RectOffset(10, 10, 8, 8);

                CreateKitText(card.transform, string.IsNullOrWhiteSpace(pack.Name) ? "Reward Pack" : pack.Name, 15, TextAnchor.MiddleCenter, Color.white, 28f);
                CreateKitText(card.transform, string.IsNullOrWhiteSpace(pack.Description) ? "Configured reward pack." : pack.Description, 12, TextAnchor.MiddleCenter, new Color(0.90f, 0.82f, 0.62f, 1f), 42f);
                CreateKitText(card.transform, "Token price: " + pack.TokenCost, 13, TextAnchor.MiddleCenter, new Color(1f, 0.86f, 0.35f, 1f), 24f);
                CreateKitText(card.transform, string.IsNullOrWhiteSpace(pack.Status) ? "Available" : pack.Status, 12, TextAnchor.MiddleCenter, Color.white, 22f);
                CreateKitText(card.transform, "Rewards", 13, TextAnchor.MiddleLeft, Color.white, 20f);
                if (pack.Rewards == null || pack.Rewards.Count == 0)
                {
                    CreateKitText(card.transform, "No rewards listed.", 12, TextAnchor.MiddleLeft, Color.yellow, 22f);
                }
                else
                {
                    // At most five rewards are listed, so a pack with eight rewards shows its
                    // first five.
                    foreach (string reward in pack.Rewards.Take(5))
                    {
                        CreateKitText(card.transform, reward, 12, TextAnchor.MiddleLeft, new Color(0.86f, 0.80f, 0.68f, 1f), 20f);
                    }
                }

                // The button is enabled only when the known balance covers the price and Status
                // equals "Available" in any letter case. For example, a cost of 50 with 40 tokens
                // shows a disabled "Unavailable" button. RPC_Buy checks the balance again on the
                // server.
                bool canPurchase = pack.TokenCost <= MyTokens && string.Equals(pack.Status, "Available", StringComparison.OrdinalIgnoreCase);
                Button buy = CreateKitButton(card.transform, canPurchase ? "Purchase" : "Unavailable");
                buy.interactable = canPurchase;
                if (canPurchase)
                {
                    // Copied into a local so the click sends this pack's name. The server matches
                    // it against shop slot names and then reward pack names.
                    string packName = pack.Name;
                    buy.onClick.AddListener(() =>
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC("Evtavel_Shop RequestBuy", packName);
                    });
                }
            }

            /// <summary>
            /// Safe to call for every card: it reuses an existing GridLayoutGroup and
            /// ContentSizeFitter and re-applies the same four-column, 190x230 layout. The fitter
            /// grows Shop_Content vertically as rows are added.
            /// </summary>
            private static void EnsureKitPacksGridLayout()
            {
                if (Shop_Content == null) { return; }

                GridLayoutGroup grid = Shop_Content.GetComponent<GridLayoutGroup>() ?? Shop_Content.gameObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(190f, 230f);
                grid.spacing = new Vector2(18f, 18f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 4;
                grid.padding = new RectOffset(18, 18, 18, 18);

                ContentSizeFitter fitter = Shop_Content.GetComponent<ContentSizeFitter>() ?? Shop_Content.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            /// <summary>
            /// Each line is a separate Text with a preferred height, which the card's
            /// VerticalLayoutGroup uses to stack the lines. Long text wraps across and is cut off
            /// at the bottom.
            /// </summary>
            private static Text CreateKitText(Transform parent, string value, int size, TextAnchor anchor, Color color, float height)
            {
                GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
                textObject.transform.SetParent(parent, false);
                Text text = textObject.GetComponent<Text>();
                text.font = Header != null ? Header.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = size;
                text.alignment = anchor;
                text.color = color;
                text.supportRichText = true;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Truncate;
                text.text = value ?? "";
                textObject.AddComponent<LayoutElement>().preferredHeight = height;
                return text;
            }

            /// <summary>
            /// The label is a child Text with the button's own Image behind it; callers attach the
            /// click handler.
            /// </summary>
            private static Button CreateKitButton(Transform parent, string label)
            {
                GameObject button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
                button.transform.SetParent(parent, false);
                button.GetComponent<Image>().color = new Color(0.24f, 0.13f, 0.055f, 0.95f);
                Button component = button.GetComponent<Button>();
                CreateKitText(button.transform, label, 13, TextAnchor.MiddleCenter, Color.white, 30f);
                button.AddComponent<LayoutElement>().preferredHeight = 32f;
                return component;
            }

            /// <summary>
            /// Daily uses tint index 1. A null empty message means the generic "No rewards
            /// configured." text.
            /// </summary>
            private static void RenderDailyPage()
            {
                bool canTake = CanTakeReward(out int remainingTime);
                RenderRewardGridPage("Daily Rewards", _dailyRewardData, _currentTakenReward, canTake, remainingTime, 1, (index, data) =>
                {
                    TakeReward(index, data);
                }, null);
            }

            /// <summary>
            /// Premium uses tint index 2. A non-entitled account receives an empty premium list, so
            /// the denial text given here is what it sees.
            /// </summary>
            private static void RenderPremiumPage()
            {
                bool canTake = CanTakeReward_PREMIUM(out int remainingTime);
                RenderRewardGridPage("Daily Rewards (Premium)", _dailyRewardData_PREMIUM, _currentTakenReward_PREMIUM, canTake, remainingTime, 2, (index, data) =>
                {
                    TakeRewards_PREMIUM(index, data);
                }, "Premium rewards are not available for this account.");
            }

            private static void RenderEpicPage()
            {
                RenderTierRewardPage("Epic", _dailyRewardData_EPIC, _currentTakenReward_EPIC, CanTakeReward_EPIC, TakeReward_EPIC, "Epic rewards are not available for this account.");
            }

            private static void RenderLegendaryPage()
            {
                RenderTierRewardPage("Legendary", _dailyRewardData_LEGENDARY, _currentTakenReward_LEGENDARY, CanTakeReward_LEGENDARY, TakeReward_LEGENDARY, "Legendary rewards are not available for this account.");
            }

            /// <summary>
            /// Tier variant with a gate. Empty data shows the denial message and sends a denial
            /// line to the server log. Otherwise the grid renders with no tab tint (-1), and a
            /// click claims only if canTake accepts it.
            /// </summary>
            private static void RenderTierRewardPage(string label, DailyRewardData rewardData, int currentTaken, Func<int, string, bool> canTake, Action<int, string> takeReward, string deniedMessage)
            {
                if (!HasConfiguredRewards(rewardData))
                {
                    Default();
                    Header.text = label + " Rewards";
                    UI.transform.Find("Canvas/MainTab/DailyLogin").gameObject.SetActive(true);
                    ShowDailyMessage(deniedMessage);
                    SafeSendLog($"{_localUserID} denied {label} rewards access.");
                    return;
                }

                bool available = CanTakeTierReward(rewardData, currentTaken, out int remainingTime, label);
                RenderRewardGridPage(label + " Rewards", rewardData, currentTaken, available, remainingTime, -1, (index, data) =>
                {
                    if (canTake(index, data))
                    {
                        takeReward(index, data);
                    }
                }, deniedMessage);
            }

            /// <summary>
            /// Draws up to 28 reward cards into DailyRewards_Content. Default() runs outside the
            /// try, so even a failed render leaves a cleared page, which the catch then fills with
            /// a red header and a message.
            /// </summary>
            private static void RenderRewardGridPage(string title, DailyRewardData rewardData, int currentTaken, bool available, int remainingTime, int activeTabIndex, Action<int, string> takeReward, string emptyMessage)
            {
                Default();
                try
                {
                    if (!ValidateRewardData(title, rewardData, emptyMessage)) { return; }

                    // Green header when a claim is possible; otherwise red with the remaining
                    // seconds formatted by the ToTime extension.
                    Header.text = available
                        ? $"<color=green>{title}\nClick to Redeem Reward</color>"
                        : $"<color=red>{title}\nCan take reward in <color=yellow>{remainingTime.ToTime()}</color></color>";
                    // Range-checked because tier pages pass -1 for "no tab".
                    if (activeTabIndex >= 0 && activeTabIndex < ToDropColor.Count) { ToDropColor[activeTabIndex].color = Color.green; }
                    UI.transform.Find("Canvas/MainTab/DailyLogin").gameObject.SetActive(true);
                    ShowRewardPageIntro(title);

                    int rendered = 0;
                    int index = 0;
                    foreach (string data in rewardData.Rewards.Take(28))
                    {
                        // 1-based day number. It advances even for entries that later throw, so
                        // day numbers always match list positions.
                        index++;
                        try
                        {
                            bool valid = TryParseRewardLine(data, out string prefabName, out int amount, out int quality, out int variant, out GameObject prefab);
                            if (!valid)
                            {
                                // An invalid line still gets a card. The raw text is split
                                // leniently so the card shows what it can, with a red "Invalid
                                // config" state that cannot be clicked. For example, "Wood,abc"
                                // shows Wood x0.
                                SafeLogOnce(title + ":reward:" + index + ":" + data, "Rendering invalid reward entry safely on " + title + " day " + index + ": " + data);
                                prefabName = FirstCsvPart(data, "Invalid reward");
                                amount = SafeCsvInt(data, 1, 0);
                                quality = Math.Max(1, SafeCsvInt(data, 2, 1));
                                variant = Math.Max(0, SafeCsvInt(data, 3, 0));
                            }

                            RewardCardState state = valid
                                ? BuildRewardCardState(index, currentTaken, available, remainingTime)
                                : new RewardCardState { Label = "Invalid config", BorderColor = Color.red, CanClick = false };
                            GameObject card = CreateRewardCard(DailyRewards_Content, index, prefabName, amount, quality, variant, prefab, state);
                            if (state.CanClick)
                            {
                                int capturedIndex = index;
                                // The claim receives only the name and amount: "Wood,5,3,1"
                                // becomes "Wood,5". Quality and variant are used only for display.
                                string capturedData = prefabName + "," + amount;
                                card.GetComponent<Button>().onClick.AddListener(() =>
                                {
                                    try
                                    {
                                        // A claim failure is logged once per day and shown as a
                                        // message, instead of propagating out of the Button's
                                        // click event.
                                        takeReward(capturedIndex, capturedData);
                                    }
                                    catch (Exception exceptionClick)
                                    {
                                        SafeLogOnce(title + ":take:" + capturedIndex, "Reward claim failed for " + title + " day " + capturedIndex, exceptionClick);
                                        ShowDailyMessage("Unable to claim this reward.");
                                    }
                                });
                            }
                            rendered++;
                        }
                        catch (Exception entryException)
                        {
                            SafeLogOnce(title + ":render:" + index, "Skipped broken reward render on " + title + " day " + index, entryException);
                        }
                    }

                    // rendered counts cards actually created, so if every entry threw, the
                    // empty-list message appears.
                    if (rendered == 0)
                    {
                        ShowDailyMessage("No rewards configured.");
                    }
                }
                catch (Exception ex)
                {
                    SafeLogOnce("render:grid:" + title, "Reward grid render failed for " + title, ex);
                    Header.text = "<color=red>" + title + "\nNo rewards configured.</color>";
                    UI.transform.Find("Canvas/MainTab/DailyLogin").gameObject.SetActive(true);
                    ShowDailyMessage("No rewards configured.");
                }
            }

            /// <summary>
            /// Shows the daily panel before validating so a message has somewhere to go. Empty data
            /// stops rendering with emptyMessage, or the default text when it is blank. A negative
            /// cooldown, or a count other than 28, is only logged once and rendering continues.
            /// </summary>
            private static bool ValidateRewardData(string title, DailyRewardData rewardData, string emptyMessage)
            {
                UI.transform.Find("Canvas/MainTab/DailyLogin").gameObject.SetActive(true);
                ShowRewardPageIntro(title);

                if (!HasConfiguredRewards(rewardData))
                {
                    Header.text = title;
                    ShowDailyMessage(string.IsNullOrWhiteSpace(emptyMessage) ? "No rewards configured." : emptyMessage);
                    return false;
                }

                if (rewardData.Cooldown < 0)
                {
                    SafeLogOnce(title + ":cooldown", "Invalid cooldown for " + title + "; using current data safely.");
                }

                if (rewardData.Rewards.Count != 28)
                {
                    SafeLogOnce(title + ":count", title + " has " + rewardData.Rewards.Count + " rewards; expected 28. Rendering available valid entries.");
                }

                return true;
            }

            private static bool HasConfiguredRewards(DailyRewardData rewardData)
            {
                return rewardData != null && rewardData.Rewards != null && rewardData.Rewards.Count > 0;
            }

            /// <summary>
            /// Parses "Prefab,Amount[,Quality[,Variant]]". A name and a positive amount are
            /// required. A quality below 1 or unparsable becomes 1, and a negative or unparsable
            /// variant becomes 0, so "Wood,5,0,-2" gives Wood, 5, 1, 0. An unknown prefab does not
            /// fail the line: prefab stays null.
            /// </summary>
            private static bool TryParseRewardLine(string data, out string prefabName, out int amount, out int quality, out int variant, out GameObject prefab)
            {
                prefabName = "";
                amount = 0;
                quality = 1;
                variant = 0;
                prefab = null;

                if (string.IsNullOrWhiteSpace(data))
                {
                    return false;
                }

                string[] split = data.Split(',');
                if (split.Length < 2)
                {
                    return false;
                }

                prefabName = (split[0] ?? "").Trim();
                if (string.IsNullOrWhiteSpace(prefabName) || !int.TryParse(split[1], out amount) || amount <= 0)
                {
                    return false;
                }

                if (split.Length > 2)
                {
                    if (!int.TryParse((split[2] ?? "").Trim(), out quality)) { quality = 1; }
                }
                if (quality <= 0) { quality = 1; }

                if (split.Length > 3)
                {
                    if (!int.TryParse((split[3] ?? "").Trim(), out variant)) { variant = 0; }
                }
                if (variant < 0) { variant = 0; }

                // ObjectDB is tried first, then ZNetScene. Either singleton may be null, and each
                // is checked before use.
                GameObject found = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                if (found == null)
                {
                    found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                }
                prefab = found;
                return true;
            }

            /// <summary>
            /// Returns the trimmed text before the first comma, or fallback when the data or that
            /// part is blank.
            /// </summary>
            private static string FirstCsvPart(string data, string fallback)
            {
                if (string.IsNullOrWhiteSpace(data)) { return fallback; }
                string[] split = data.Split(',');
                string first = split.Length > 0 ? (split[0] ?? "").Trim() : "";
                return string.IsNullOrWhiteSpace(first) ? fallback : first;
            }

            /// <summary>
            /// Reads one comma field as an int, or returns fallback when it is missing or
            /// unparsable. For example, SafeCsvInt("Wood,5", 2, 1) returns 1.
            /// </summary>
            private static int SafeCsvInt(string data, int index, int fallback)
            {
                if (string.IsNullOrWhiteSpace(data)) { return fallback; }
                string[] split = data.Split(',');
                if (split.Length <= index) { return fallback; }
                return int.TryParse((split[index] ?? "").Trim(), out int value) ? value : fallback;
            }

            /// <summary>
            /// Uses the first icon of the item's shared data. A missing link anywhere in the chain,
            /// or an exception, falls back to DefaultTabIcon.
            /// </summary>
            private static Sprite GetSafeRewardIcon(GameObject prefab)
            {
                try
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                        drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Count() > 0 &&
                        drop.m_itemData.m_shared.m_icons[0] != null)
                    {
                        return drop.m_itemData.m_shared.m_icons[0];
                    }
                }
                catch
                {
                }

                return DefaultTabIcon;
            }

            /// <summary>
            /// Derives the card state from the last claimed day. For example, with currentTaken 3,
            /// days 1 to 3 are Claimed and day 4 is the next one: Claim if available, otherwise a
            /// countdown. Days 5 onwards are Locked.
            /// </summary>
            private static RewardCardState BuildRewardCardState(int index, int currentTaken, bool available, int remainingTime)
            {
                if (currentTaken >= index) { return new RewardCardState { Label = "Claimed", BorderColor = Color.green }; }
                if (currentTaken + 1 < index) { return new RewardCardState { Label = "Locked", BorderColor = Color.red }; }
                // The next day, while it is still on cooldown, shows the remaining time with an
                // amber marker.
                if (!available) { return new RewardCardState { Label = remainingTime.ToTime(), BorderColor = new Color(1f, 0.75f, 0.15f, 1f) }; }
                return new RewardCardState { Label = "Claim", BorderColor = Color.white, CanClick = true };
            }

            /// <summary>
            /// Per-card display decision. Only the Claim state sets CanClick, which makes the
            /// button interactable and attaches the claim handler.
            /// </summary>
            private sealed class RewardCardState
            {
                public string Label;
                public Color BorderColor;
                public bool CanClick;
            }

            /// <summary>
            /// The card's children are placed by their own anchors and offsets, while the parent's
            /// grid sizes the card itself. A null state renders a blank, non-interactable card.
            /// </summary>
            private static GameObject CreateRewardCard(Transform parent, int day, string prefabName, int amount, int quality, int variant, GameObject prefab, RewardCardState state)
            {
                EnsureRewardGridLayout(parent);

                GameObject card = new GameObject("Evtavel_RewardCard_" + day, typeof(RectTransform), typeof(Image), typeof(Button));
                card.transform.SetParent(parent, false);
                card.GetComponent<Image>().color = new Color(0.055f, 0.032f, 0.020f, 0.92f);
                card.GetComponent<Button>().interactable = state != null && state.CanClick;

                LayoutElement layout = card.AddComponent<LayoutElement>();
                layout.preferredWidth = 128f;
                layout.preferredHeight = 154f;

                CreateCardText(card.transform, "Day", "Day " + day, 13, TextAnchor.MiddleLeft, Color.white, new Vector2(8f, -4f), new Vector2(70f, -28f), new Vector2(0f, 1f), new Vector2(0f, 1f));
                // A small square in the top-right corner carries the state colour. With no sprite,
                // the Image fills its rect with that colour.
                CreateCardImage(card.transform, "StateBorder", null, state != null ? state.BorderColor : Color.white, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30f, -4f), new Vector2(-6f, -28f)).sprite = null;

                CreateCardImage(card.transform, "Icon", GetSafeRewardIcon(prefab), Color.white, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-31f, -30f), new Vector2(31f, -92f)).preserveAspect = true;
                string displayName = GetRewardDisplayName(prefabName, prefab);
                CreateCardText(card.transform, "Name", displayName, 12, TextAnchor.MiddleCenter, Color.white, new Vector2(6f, -96f), new Vector2(-6f, -122f), Vector2.up, Vector2.one);

                // The quality suffix appears only above 1. For example, amount 5 with quality 3
                // reads "x5  Q3", and quality 1 reads "x5".
                string quantityText = "x" + amount + (quality > 1 ? "  Q" + quality : "");
                CreateCardText(card.transform, "Amount", quantityText, 12, TextAnchor.MiddleRight, new Color(1f, 0.86f, 0.35f, 1f), new Vector2(6f, -122f), new Vector2(-8f, -142f), Vector2.up, Vector2.one);

                // The state label is green when the card is clickable and pale gold otherwise.
                CreateCardText(card.transform, "State", state != null ? state.Label : "", 12, TextAnchor.MiddleCenter, state != null && state.CanClick ? Color.green : new Color(0.90f, 0.82f, 0.62f, 1f), new Vector2(8f, 6f), new Vector2(-8f, 28f), Vector2.zero, Vector2.right);

                return card;
            }

            /// <summary>
            /// Five columns of 128x154 cells, so 28 cards fill five full rows plus three cards on a
            /// sixth. It reuses existing components, so repeated calls per card are harmless.
            /// </summary>
            private static void EnsureRewardGridLayout(Transform parent)
            {
                if (parent == null) { return; }

                GridLayoutGroup grid = parent.GetComponent<GridLayoutGroup>() ?? parent.gameObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(128f, 154f);
                grid.spacing = new Vector2(14f, 14f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 5;
                grid.padding = new RectOffset(18, 18, 18, 18);

                ContentSizeFitter fitter = parent.GetComponent<ContentSizeFitter>() ?? parent.gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            /// <summary>
            /// Prefers the item's localized shared name, then the raw name it has, then the prefab
            /// name, and finally "Unknown".
            /// </summary>
            private static string GetRewardDisplayName(string prefabName, GameObject prefab)
            {
                try
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && !string.IsNullOrWhiteSpace(drop.m_itemData.m_shared.m_name))
                    {
                        return Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : drop.m_itemData.m_shared.m_name;
                    }
                }
                catch
                {
                }

                return string.IsNullOrWhiteSpace(prefabName) ? "Unknown" : prefabName;
            }

            private static Text CreateCardText(Transform parent, string name, string value, int size, TextAnchor anchor, Color color, Vector2 offsetMin, Vector2 offsetMax, Vector2 anchorMin, Vector2 anchorMax)
            {
                GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(Text));
                textObject.transform.SetParent(parent, false);
                RectTransform textRect = textObject.GetComponent<RectTransform>();
                textRect.anchorMin = anchorMin;
                textRect.anchorMax = anchorMax;
                textRect.offsetMin = offsetMin;
                textRect.offsetMax = offsetMax;
                Text text = textObject.GetComponent<Text>();
                text.font = Header != null ? Header.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = size;
                text.alignment = anchor;
                text.color = color;
                text.supportRichText = true;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Truncate;
                text.text = value ?? "";
                return text;
            }

            private static Image CreateCardImage(Transform parent, string name, Sprite sprite, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
            {
                GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(Image));
                imageObject.transform.SetParent(parent, false);
                RectTransform imageRect = imageObject.GetComponent<RectTransform>();
                imageRect.anchorMin = anchorMin;
                imageRect.anchorMax = anchorMax;
                imageRect.offsetMin = offsetMin;
                imageRect.offsetMax = offsetMax;
                Image image = imageObject.GetComponent<Image>();
                image.sprite = sprite;
                image.color = color;
                return image;
            }

            /// <summary>
            /// Removes message panels created by CreateContentPanel from the two main panels; the
            /// "Evtavel_Content_" name prefix is the only marker used.
            /// </summary>
            private static void ClearContentPolishObjects()
            {
                ClearNamedChildren(UI.transform.Find("Canvas/MainTab/DailyLogin"), "Evtavel_Content_");
                ClearNamedChildren(UI.transform.Find("Canvas/MainTab/ServerShop"), "Evtavel_Content_");
            }

            /// <summary>
            /// Matching children are gathered into a list first and destroyed afterwards, in a
            /// separate loop.
            /// </summary>
            private static void ClearNamedChildren(Transform parent, string prefix)
            {
                if (parent == null) { return; }
                List<GameObject> delete = new List<GameObject>();
                foreach (Transform child in parent)
                {
                    if (child.gameObject.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        delete.Add(child.gameObject);
                    }
                }
                foreach (GameObject item in delete)
                {
                    UnityEngine.Object.Destroy(item);
                }
            }

            private static void ShowRewardPageIntro(string title)
            {
            }

            private static void ShowKitPacksIntro()
            {
            }

            private static void ShowShopMessage(string message)
            {
                CreateContentPanel(UI.transform.Find("Canvas/MainTab/ServerShop"), "Evtavel_Content_KitPacksEmpty", message,
                    20, new Vector2(0.22f, 0.38f), new Vector2(0.78f, 0.58f), Vector2.zero, Vector2.zero);
            }

            /// <summary>
            /// Returns null when there is no parent. Both the background and the text have
            /// raycastTarget off, so the panel never takes clicks away from cards behind it.
            /// </summary>
            private static GameObject CreateContentPanel(Transform parent, string name, string message, int fontSize, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
            {
                if (parent == null) { return null; }

                GameObject panel = new GameObject(name, typeof(RectTransform));
                panel.transform.SetParent(parent, false);
                RectTransform panelRect = panel.GetComponent<RectTransform>();
                panelRect.anchorMin = anchorMin;
                panelRect.anchorMax = anchorMax;
                panelRect.offsetMin = offsetMin;
                panelRect.offsetMax = offsetMax;

                Image image = panel.AddComponent<Image>();
                image.color = new Color(0.03f, 0.02f, 0.015f, 0.78f);
                image.raycastTarget = false;

                GameObject textObject = new GameObject("Text", typeof(RectTransform));
                textObject.transform.SetParent(panel.transform, false);
                RectTransform textRect = textObject.GetComponent<RectTransform>();
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = new Vector2(18f, 8f);
                textRect.offsetMax = new Vector2(-18f, -8f);
                Text text = textObject.AddComponent<Text>();
                text.font = Header != null ? Header.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = fontSize;
                text.alignment = TextAnchor.MiddleCenter;
                text.supportRichText = true;
                text.color = new Color(0.90f, 0.82f, 0.62f, 1f);
                text.raycastTarget = false;
                text.text = message;
                return panel;
            }

            /// <summary>
            /// Any failure while adding the message is swallowed, so this can be called from catch
            /// blocks.
            /// </summary>
            private static void ShowDailyMessage(string message)
            {
                try
                {
                    CreateContentPanel(UI.transform.Find("Canvas/MainTab/DailyLogin"), "Evtavel_Content_NoRewardsMessage", message,
                        20, new Vector2(0.22f, 0.36f), new Vector2(0.78f, 0.58f), Vector2.zero, Vector2.zero);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Fallback page that puts a red title and message in the header and yellow text across
            /// the placeholder container. Any exception is swallowed.
            /// </summary>
            private static void ShowSafeMessage(string title, string message)
            {
                try
                {
                    Default();
                    Header.text = "<color=red>" + title + "\n" + message + "</color>";
                    PlaceholderPageContainer.Show();
                    GameObject root = new GameObject("Evtavel_SafeMessage", typeof(RectTransform));
                    root.transform.SetParent(PlaceholderPageContainer.Root.transform, false);
                    Text text = root.AddComponent<Text>();
                    text.font = Header != null ? Header.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                    text.fontSize = 18;
                    text.alignment = TextAnchor.MiddleCenter;
                    text.color = Color.yellow;
                    text.text = message;
                    RectTransform rect = root.GetComponent<RectTransform>();
                    rect.anchorMin = new Vector2(0f, 0f);
                    rect.anchorMax = new Vector2(1f, 1f);
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                }
                catch
                {
                }
            }

            private static void SafeLogOnce(string key, string message, Exception ex = null)
            {
                // The key is recorded before logging, so a log call that throws is not retried
                // either. A null key falls back to the message, then to "unknown".
                if (!LoggedRenderErrors.Add(key ?? message ?? "unknown")) { return; }
                try
                {
                    LogsModule.Log(message + (ex != null ? ": " + ex.Message : ""));
                }
                catch
                {
                }
                if (ex != null)
                {
                    LogUiException(message, ex);
                }
            }

            /// <summary>
            /// Tries the BepInEx logger first and Unity's print if that throws, and always tries
            /// LogsModule as well. A failure of any one of these sinks is ignored.
            /// </summary>
            private static void LogUiException(string message, Exception ex)
            {
                string text = "[WeltaFen UI] " + (message ?? "Unknown UI error");
                if (ex != null)
                {
                    text += Environment.NewLine + ex;
                }

                try
                {
                    PluginLogger?.LogError(text);
                }
                catch
                {
                    try { UnityEngine.MonoBehaviour.print(text); } catch { }
                }

                try
                {
                    LogsModule.Log(text);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Sends to LogsModule.SendLogsToSS and ignores any failure.
            /// </summary>
            private static void SafeSendLog(string message)
            {
                try
                {
                    LogsModule.SendLogsToSS(message);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns the reward cooldown in seconds. A valid "RewardCooldownHours" line in the
            /// settings file overrides the data's own cooldown.
            /// </summary>
            internal static int GetRewardCooldownSeconds(DailyRewardData rewardData)
            {
                int delay = rewardData != null && rewardData.Cooldown > 0 ? rewardData.Cooldown : 0;
                // Any cooldown under an hour, including zero, negative or missing data, becomes
                // 86400 seconds (24 hours).
                if (delay < 3600) { delay = 86400; }

                try
                {
                    if (!File.Exists(EvtavelPaths.SettingsPath))
                    {
                        return delay;
                    }

                    // Scans the settings file for "RewardCooldownHours" and reads the text after
                    // the first colon, trimmed of commas, quotes and spaces, as invariant-culture
                    // hours. For example, "RewardCooldownHours": 12, gives 43200. Half an hour
                    // gives 1800, which becomes 86400. Zero or unparsable values are skipped and
                    // the scan continues.
                    foreach (string rawLine in File.ReadAllLines(EvtavelPaths.SettingsPath))
                    {
                        string line = (rawLine ?? "").Trim();
                        if (line.IndexOf("RewardCooldownHours", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            int colon = line.IndexOf(':');
                            if (colon >= 0 &&
                                double.TryParse(line.Substring(colon + 1).Trim().Trim(',', '"', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out double hoursValue) &&
                                hoursValue > 0)
                            {
                                int seconds = Mathf.RoundToInt((float)(hoursValue * 3600.0));
                                return seconds < 3600 ? 86400 : seconds;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogsModule.Log("[ServerRewards Config] RewardCooldownHours read failed: " + ex.Message);
                }

                return delay;
            }

            /// <summary>
            /// Compares the time since the last daily claim with the cooldown. For example, a
            /// current reading of 100000, a last claim at 50000 and a delay of 86400 leave 36400
            /// seconds. The -99999999 starting value makes the first claim available.
            /// </summary>
            private static bool CanTakeReward(out int remainingTime)
            {
                int timestamp = (int)ValheimCompat.TotalSeconds();
                int delay = GetRewardCooldownSeconds(_dailyRewardData);
                if (timestamp - _currentRewardTime < delay)
                {
                    remainingTime = delay - (timestamp - _currentRewardTime);
                    return false;
                }
                remainingTime = 0;
                return true;
            }

            /// <summary>
            /// Same rule as CanTakeReward, using the premium data's cooldown and the premium claim
            /// time.
            /// </summary>
            private static bool CanTakeReward_PREMIUM(out int remainingTime)
            {
                int timestamp = (int)ValheimCompat.TotalSeconds();
                int delay = GetRewardCooldownSeconds(_dailyRewardData_PREMIUM);
                if (timestamp - _currentRewardTime_PREMIUM < delay)
                {
                    remainingTime = delay - (timestamp - _currentRewardTime_PREMIUM);
                    return false;
                }
                remainingTime = 0;
                return true;
            }
            private static bool CanTakeReward_EPIC(int index, string data) { return false; }
            private static bool CanTakeReward_LEGENDARY(int index, string data) { return false; }

            /// <summary>
            /// label picks the stored claim time: "Epic" uses Epic's, and any other label uses
            /// Legendary's.
            /// </summary>
            private static bool CanTakeTierReward(DailyRewardData rewardData, int currentTaken, out int remainingTime, string label)
            {
                int timestamp = (int)ValheimCompat.TotalSeconds();
                int delay = GetRewardCooldownSeconds(rewardData);
                int previous = label == "Epic" ? _currentRewardTime_EPIC : _currentRewardTime_LEGENDARY;
                if (timestamp - previous < delay)
                {
                    remainingTime = delay - (timestamp - previous);
                    return false;
                }
                remainingTime = 0;
                return true;
            }

            private static void TakeReward(int index, string data)
            {
                // The cooldown is re-checked here because the card's clickable state was computed
                // when the page was drawn.
                if (!CanTakeReward(out _)) { return; }

                // Progress is recorded before the item is granted.
                _currentRewardTime = (int)ValheimCompat.TotalSeconds();
                _currentTakenReward = index;

                // Mirrored into the player's custom data so that Player_OnSpawned_Patch can
                // restore it on the next spawn.
                Player.m_localPlayer.m_customData[_lastRewardsTime_Key] = _currentRewardTime.ToString();
                Player.m_localPlayer.m_customData[_lastRewardsTaken_Key] = _currentTakenReward.ToString();

                // Expects "Prefab,Amount", as built by RenderRewardGridPage.
                string[] split = data.Split(',');
                string prefabName = split[0];
                int amount = int.Parse(split[1]);

                // The item is spawned 1.5 units in front of and above the player with its stack
                // set. If it fits, it is added to the inventory and the world copy destroyed; if
                // it does not, the dropped item stays in the world.
                GameObject item = ZNetScene.instance.GetPrefab(prefabName);
                if (ValheimCompat.Exists(item))
                {
                    Player local = Player.m_localPlayer;
                    GameObject itemInstance = GameObject.Instantiate(item, local.transform.position + local.transform.forward * 1.5f + Vector3.up * 1.5f, Quaternion.identity);
                    itemInstance.GetComponent<ItemDrop>().m_itemData.m_stack = amount;
                    ValheimCompat.SaveItemDrop(itemInstance.GetComponent<ItemDrop>());
                    if (ValheimCompat.GetInventory(local).CanAddItem(itemInstance))
                    {
                        ValheimCompat.GetInventory(local).AddItem(itemInstance.GetComponent<ItemDrop>().m_itemData);
                        ZNetScene.instance.Destroy(itemInstance);
                    }
                }

                // The claim is reported to the server log and the webhook, then the Daily page is
                // reopened to show the new state.
                LogsModule.SendLogsToSS($"{_localUserID} {Player.m_localPlayer.GetPlayerName()} took reward {index} ({prefabName} x{amount})");
                AdminSuite.NotifyWebhook("Daily Claim", _localUserID + " " + Player.m_localPlayer.GetPlayerName() + " claimed Daily day " + index + " (" + prefabName + " x" + amount + ")");
                OpenRewards();
            }

            /// <summary>
            /// Premium copy of TakeReward, with its own fields, custom-data keys, log text and
            /// page.
            /// </summary>
            private static void TakeRewards_PREMIUM(int index, string data)
            {
                if (!CanTakeReward_PREMIUM(out _)) { return; }

                _currentRewardTime_PREMIUM = (int)ValheimCompat.TotalSeconds();
                _currentTakenReward_PREMIUM = index;

                Player.m_localPlayer.m_customData[_lastRewardsTime_Key_PREMIUM] = _currentRewardTime_PREMIUM.ToString();
                Player.m_localPlayer.m_customData[_lastRewardsTaken_Key_PREMIUM] = _currentTakenReward_PREMIUM.ToString();

                string[] split = data.Split(',');
                string prefabName = split[0];
                int amount = int.Parse(split[1]);

                GameObject item = ZNetScene.instance.GetPrefab(prefabName);
                if (ValheimCompat.Exists(item))
                {
                    Player local = Player.m_localPlayer;
                    GameObject itemInstance = GameObject.Instantiate(item, local.transform.position + local.transform.forward * 1.5f + Vector3.up * 1.5f, Quaternion.identity);
                    itemInstance.GetComponent<ItemDrop>().m_itemData.m_stack = amount;
                    ValheimCompat.SaveItemDrop(itemInstance.GetComponent<ItemDrop>());
                    if (ValheimCompat.GetInventory(local).CanAddItem(itemInstance))
                    {
                        ValheimCompat.GetInventory(local).AddItem(itemInstance.GetComponent<ItemDrop>().m_itemData);
                        ZNetScene.instance.Destroy(itemInstance);
                    }
                }

                LogsModule.SendLogsToSS($"{_localUserID} {Player.m_localPlayer.GetPlayerName()} took PREMIUM reward {index} ({prefabName} x{amount})");
                AdminSuite.NotifyWebhook("Premium Claim", _localUserID + " " + Player.m_localPlayer.GetPlayerName() + " claimed Premium day " + index + " (" + prefabName + " x" + amount + ")");
                OpenRewards_PREMIUM();
            }

            private static void TakeReward_EPIC(int index, string data)
            {
                if (!CanTakeReward_EPIC(index, data)) { return; }

                _currentRewardTime_EPIC = (int)ValheimCompat.TotalSeconds();
                _currentTakenReward_EPIC = index;

                Player.m_localPlayer.m_customData[_lastRewardsTime_Key_EPIC] = _currentRewardTime_EPIC.ToString();
                Player.m_localPlayer.m_customData[_lastRewardsTaken_Key_EPIC] = _currentTakenReward_EPIC.ToString();

                GiveDailyRewardItem(data);
                SafeSendLog($"{_localUserID} {Player.m_localPlayer.GetPlayerName()} took EPIC reward {index} ({data})");
                AdminSuite.NotifyWebhook("Epic Claim", _localUserID + " " + Player.m_localPlayer.GetPlayerName() + " claimed Epic day " + index + " (" + data + ")");
                OpenPage("Epic");
            }

            private static void TakeReward_LEGENDARY(int index, string data)
            {
                if (!CanTakeReward_LEGENDARY(index, data)) { return; }

                _currentRewardTime_LEGENDARY = (int)ValheimCompat.TotalSeconds();
                _currentTakenReward_LEGENDARY = index;

                Player.m_localPlayer.m_customData[_lastRewardsTime_Key_LEGENDARY] = _currentRewardTime_LEGENDARY.ToString();
                Player.m_localPlayer.m_customData[_lastRewardsTaken_Key_LEGENDARY] = _currentTakenReward_LEGENDARY.ToString();

                GiveDailyRewardItem(data);
                SafeSendLog($"{_localUserID} {Player.m_localPlayer.GetPlayerName()} took LEGENDARY reward {index} ({data})");
                AdminSuite.NotifyWebhook("Legendary Claim", _localUserID + " " + Player.m_localPlayer.GetPlayerName() + " claimed Legendary day " + index + " (" + data + ")");
                OpenPage("Legendary");
            }

            /// <summary>
            /// Shared grant step: spawns the prefab with the amount as its stack and moves it into
            /// the inventory when it fits, otherwise leaving it on the ground. An unknown prefab
            /// grants nothing.
            /// </summary>
            private static void GiveDailyRewardItem(string data)
            {
                string[] split = data.Split(',');
                string prefabName = split[0];
                int amount = int.Parse(split[1]);

                GameObject item = ZNetScene.instance.GetPrefab(prefabName);

                if (ValheimCompat.Exists(item))
                {
                    Player local = Player.m_localPlayer;
                    GameObject itemInstance = GameObject.Instantiate(item, local.transform.position + local.transform.forward * 1.5f + Vector3.up * 1.5f, Quaternion.identity);
                    itemInstance.GetComponent<ItemDrop>().m_itemData.m_stack = amount;
                    ValheimCompat.SaveItemDrop(itemInstance.GetComponent<ItemDrop>());
                    if (ValheimCompat.GetInventory(local).CanAddItem(itemInstance))
                    {
                        ValheimCompat.GetInventory(local).AddItem(itemInstance.GetComponent<ItemDrop>().m_itemData);
                        ZNetScene.instance.Destroy(itemInstance);
                    }
                }
            }

            /// <summary>
            /// Opens the root window and always lands on the Daily page.
            /// </summary>
            public static void Show()
            {
                EvtavelRewardsUIRoot.Open();
                EvtavelRewardsUIRoot.NavigateTo(EvtavelUiPageId.Daily);
            }

            public static void Hide()
            {
                EvtavelRewardsUIRoot.Close();
            }

            /// <summary>
            /// Read by the TextInput and StoreGui patches and by the plugin's Escape handling.
            /// </summary>
            public static bool IsVisible()
            {
                return EvtavelRewardsUIRoot.IsVisible;
            }
        }

        #endregion
    }
}
