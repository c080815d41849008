using System;
using System.IO;
using BepInEx;

namespace WeltaFen;

/// <summary>
/// The plug-in's folders and files under the BepInEx config folder. Root is the folder the server's
/// file watcher watches, so the file names here are the ones DataChanged matches.
/// </summary>
internal static class EvtavelPaths
{
    internal static string Root => Path.Combine(Paths.ConfigPath, "WeltaFen");
    internal static string Editable => Path.Combine(Root, "Editable");
    internal static string EditableRedeem => Path.Combine(Editable, "Redeem");
    internal static string EditableWebhook => Path.Combine(Editable, "Webhook");
    internal static string Internal => Path.Combine(Root, "Internal");
    internal static string AssetsRoot => Path.Combine(Root, "Assets");

    internal static string DailyConfigPath => Path.Combine(Editable, "DailyRewardsData.cfg");
    internal static string PremiumConfigPath => Path.Combine(Editable, "DailyRewardsData_PREMIUM.cfg");
    internal static string EpicConfigPath => Path.Combine(Editable, "DailyRewardsData_EPIC.cfg");
    internal static string LegendaryConfigPath => Path.Combine(Editable, "DailyRewardsData_LEGENDARY.cfg");
    internal static string AdminUsersPath => Path.Combine(Editable, "AdminUsers.cfg");
    internal static string PremiumUsersPath => Path.Combine(Editable, "PremiumUsers.cfg");
    internal static string RewardPacksPath => Path.Combine(Editable, "RewardPacks.json");
    internal static string SettingsPath => Path.Combine(Editable, "Settings.json");
    internal static string RedeemCodesPath => Path.Combine(EditableRedeem, "RedeemCodes.json");
    internal static string WebhookSettingsPath => Path.Combine(EditableWebhook, "Webhook.cfg");
    internal static string RedeemClaimsPath => Path.Combine(Internal, "RedeemClaims.json");
    internal static string LogPath => Path.Combine(Root, "Logs", "ServerRewards.log");

    /// <summary>
    /// Creates the folders, and writes the default Kit Packs when RewardPacks.json is missing.
    /// Existing files are never touched.
    /// </summary>
    internal static void EnsureFreshStructure()
    {
        foreach (string folder in new[] { Root, Editable, EditableRedeem, EditableWebhook, Internal, AssetsRoot })
            Directory.CreateDirectory(folder);
        if (!File.Exists(RewardPacksPath))
            File.WriteAllText(RewardPacksPath, RewardDefaults.Read("RewardPacks.json"));
    }

    /// <summary>
    /// Writes the text when the file is missing or empty, creating its folder first.
    /// </summary>
    internal static void EnsureTextFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            File.WriteAllText(path, text);
    }

    internal static void LogConfigStatus(string category, string path, int count)
    {
        LogsModule.Log("[ServerRewards Config] " + category + ": " + count + " rewards from " + path);
    }
}
