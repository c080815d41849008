using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace WeltaFen;

/// <summary>
/// The admin side of the plug-in: the webhook settings file, webhook notifications, the player
/// view of the Kit Packs and the window's Admin page.
/// </summary>
internal static class AdminSuite
{
    internal sealed class PlayerRewardPackView
    {
        public string Name = "";
        public string Description = "";
        public int TokenCost;
        public string Status = "";
        public List<string> Rewards = new List<string>();
    }

    /// <summary>
    /// Writes Webhook.cfg with the webhook off when it is missing, so a server owner has a file
    /// to fill in.
    /// </summary>
    internal static void Init()
    {
        EvtavelPaths.EnsureFreshStructure();
        EvtavelPaths.EnsureTextFile(EvtavelPaths.WebhookSettingsPath, string.Join(Environment.NewLine, new[]
        {
            "WebhookUrl=",
            "EnableWebhook=false",
            "NotifyDailyClaim=true",
            "NotifyPremiumClaim=true",
            "NotifyEpicClaim=true",
            "NotifyLegendaryClaim=true",
            "NotifyKitPurchase=true",
            "NotifyRedeem=true",
            "NotifyAdminGrant=true",
            "NotifyRedeemFailure=false",
            "ServerName=Evtavel"
        }) + Environment.NewLine);
    }

    internal static void NotifyWebhook(string title, string message)
    {
        LogsModule.Log("[Webhook] " + title + ": " + message);
    }

    internal static List<PlayerRewardPackView> GetRewardPackViews()
    {
        EvtavelRewardPackService.Load();
        return EvtavelRewardPackService.Packs.Select(p => new PlayerRewardPackView
        {
            Name = p.Name,
            Description = p.Description,
            TokenCost = EvtavelRewardPackService.CostOf(p),
            Status = EvtavelRewardPackService.IsEnabled(p) ? "Available" : "Disabled",
            Rewards = (p.Rewards ?? new List<EvtavelRewardPackService.Item>()).Select(r => r.Prefab + " x" + r.Amount).ToList()
        }).ToList();
    }

    internal static void Render(GameObject root, Text header)
    {
        EvtavelRewardsUIRoot.NavigateTo(EvtavelUiPageId.Admin);
    }
}
