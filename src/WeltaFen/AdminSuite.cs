using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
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

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly Dictionary<string, string> EventFlags = new Dictionary<string, string>
    {
        { "Daily Claim", "NotifyDailyClaim" },
        { "Premium Claim", "NotifyPremiumClaim" },
        { "Epic Claim", "NotifyEpicClaim" },
        { "Legendary Claim", "NotifyLegendaryClaim" },
        { "Kit Pack Purchase", "NotifyKitPurchase" },
        { "Redeem Success", "NotifyRedeem" },
        { "Redeem Failure", "NotifyRedeemFailure" }
    };

    /// <summary>
    /// Posts {"content": ...} to the webhook URL of Webhook.cfg when the webhook is on and the
    /// event's flag is not off (Redeem Failure is off unless set true). It sends off the main
    /// thread; a failure is logged and never stops the reward.
    /// </summary>
    internal static void NotifyWebhook(string title, string message)
    {
        try
        {
            Dictionary<string, string> cfg = EvtavelRewardsUIRoot.ReadWebhookCfg();
            string url = cfg.GetValueOrDefault("WebhookUrl", "").Trim();
            string flag = EventFlags.GetValueOrDefault(title, "");
            string wanted = cfg.GetValueOrDefault(flag, "").Trim().ToLowerInvariant();
            if (!cfg.GetValueOrDefault("EnableWebhook", "").Equals("true", StringComparison.OrdinalIgnoreCase) || url.Length == 0 ||
                (flag == "NotifyRedeemFailure" ? wanted != "true" : wanted == "false"))
            {
                return;
            }

            string content = "**" + cfg.GetValueOrDefault("ServerName", "Evtavel") + "** | " + title + Environment.NewLine + message;
            string body = fastJSON.JSON.ToJSON(new Dictionary<string, string> { { "content", content } });
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage response = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")))
                    {
                        if (!response.IsSuccessStatusCode) LogsModule.Log("[Webhook] " + title + " was refused: " + (int)response.StatusCode);
                    }
                }
                catch (Exception e)
                {
                    LogsModule.Log("[Webhook] " + title + " could not be sent: " + e.Message);
                }
            });
        }
        catch (Exception e)
        {
            LogsModule.Log("[Webhook] " + title + " skipped: " + e.Message);
        }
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
