/*
 * Drives the plug-in's admin pages through a scripted client (key, click, type, toggle and show
 * commands) and checks both the text each page shows and the config files it writes under
 * Editable. Most tests open the admin window through Admin, then act as a plain player, as a
 * SteamID listed in AdminUsers.cfg, or as the Owner id. The webhook test starts a local HTTP
 * listener to catch posts sent by a server that a player has joined. The icon test fills a fresh
 * temporary root with custom icon files, and the last test calls the support API directly without
 * a client.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WeltaFen.Tests;

public class AdminTests
{
    private const string Owner = "76561190000000001";
    private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 32, 0, 0, 0, 32, 8, 6, 0, 0, 0 };

    /// <summary>
    /// Presses F9 and then clicks Admin, and hands back the same client, so a test can open the
    /// admin window inside a using declaration.
    /// </summary>
    private static Play Admin(Play client)
    {
        client.Run("key F9");
        client.Run("click Admin");
        return client;
    }

    [Fact]
    public void OnlyAdminsOpenTheAdminPagesAndTheirSubPages()
    {
        // A client started without an id is refused, and the page says the tools are not
        // available.
        using (var player = Admin(Play.Client()))
            Assert.Contains("Admin rewards tools are not available for this account.", player.Run("show"));

        // The setup writes the joining player's SteamId into AdminUsers.cfg before the join, which
        // makes that player an admin; each page name is then clicked and its "Admin - " title is
        // checked.
        using var admin = Admin(Play.Joined(Play.JoinPackages(setup: s => File.WriteAllText(s.Config("Editable/AdminUsers.cfg"), Play.SteamId + "\n"))));
        foreach (string page in new[] { "Reward Packs", "Redeem Codes", "Grant Rewards", "Access Management", "Webhook", "History", "Settings", "Daily Rewards" })
        {
            admin.Run("click " + page);
            Assert.Contains("Admin - " + page, admin.Run("show"));
        }
    }

    [Fact]
    public void ADailyRewardEditIsSaved()
    {
        using var admin = Admin(Play.Client(Owner));
        admin.Run("click Day 3");
        admin.Run("type Prefab Honey");
        admin.Run("type Amount 4");
        admin.Run("click Apply");
        Assert.Contains("<Prefab: Honey>", admin.Run("show"));
        admin.Run("click Save");
        string[] lines = File.ReadAllLines(admin.Config("Editable/DailyRewardsData.cfg"));
        Assert.Equal(("Daily,86400", "Honey,4,1,0"), (lines[0], lines[3]));
        // Reset Day followed by Reload shows Honey again, so Reload takes the days from the saved
        // file.
        admin.Run("click Reset Day");
        admin.Run("click Reload");
        Assert.Contains("<Prefab: Honey>", admin.Run("show"));
    }

    [Fact]
    public void AddUserTakesOnlyAValidSteamId()
    {
        using var admin = Admin(Play.Client(Owner));
        admin.Run("click Access Management");
        admin.Run("type SteamID64 12345");
        admin.Run("click Add User");
        // The short id "12345" must not reach the file; the check passes whether or not the file
        // exists yet.
        Assert.False(File.Exists(admin.Config("Editable/AdminUsers.cfg")) && File.ReadAllText(admin.Config("Editable/AdminUsers.cfg")).Contains("12345"));
        Assert.Contains("Invalid SteamID64.", admin.Run("show"));
        admin.Run("type SteamID64 76561190000000042");
        admin.Run("click Add User");
        Assert.Contains("76561190000000042", File.ReadAllText(admin.Config("Editable/AdminUsers.cfg")));
        string page = admin.Run("show");
        Assert.Contains("Added SteamID64.", page);
        Assert.Contains("76561190000000042 | Admin | Configured user", page);
        // The Owner id is appended to the file by hand, and after Reload it is listed as the
        // locked permanent owner.
        File.AppendAllText(admin.Config("Editable/AdminUsers.cfg"), Owner + "\n");
        admin.Run("click Reload");
        Assert.Contains(Owner + " | Admin | Permanent owner | Permanent Owner | [Locked]", admin.Run("show"));
        // With the Premium tab chosen, Add User writes to PremiumUsers.cfg instead of
        // AdminUsers.cfg.
        admin.Run("click Premium");
        admin.Run("type SteamID64 76561190000000043");
        admin.Run("click Add User");
        Assert.Contains("76561190000000043", File.ReadAllText(admin.Config("Editable/PremiumUsers.cfg")));
    }

    [Fact]
    public void TheWebhookSettingsAreSavedAndCleared()
    {
        using var admin = Admin(Play.Client(Owner));
        admin.Run("click Webhook");
        admin.Run("type Webhook URL http://localhost:5000/hook");
        admin.Run("toggle Enable Discord Webhook");
        admin.Run("click Save");
        Assert.Contains("Webhook settings saved.", admin.Run("show"));
        string cfg = File.ReadAllText(admin.Config("Editable/Webhook/Webhook.cfg"));
        Assert.Contains("WebhookUrl=http://localhost:5000/hook", cfg);
        Assert.Contains("EnableWebhook=true", cfg);
        // Saving a second time with the fields unchanged keeps the URL in the file.
        admin.Run("click Save");
        Assert.Contains("WebhookUrl=http://localhost:5000/hook", File.ReadAllText(admin.Config("Editable/Webhook/Webhook.cfg")));
        admin.Run("click Webhook 2");
        Assert.Contains("Status: Enabled", admin.Run("show"));
        admin.Run("click Admin");
        admin.Run("click Clear");
        cfg = File.ReadAllText(admin.Config("Editable/Webhook/Webhook.cfg"));
        // Carriage returns are stripped so the check holds with either line ending; Clear leaves
        // the URL empty and turns the webhook off.
        Assert.Contains("WebhookUrl=\n", cfg.Replace("\r", ""));
        Assert.Contains("EnableWebhook=false", cfg);
    }

    [Fact]
    public void AKitPackPurchasePostsToTheWebhookOnlyWhenItIsOn()
    {
        int port;
        // Binding to port 0 lets the system choose a free port; the probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var bodies = new ConcurrentQueue<string>();
        listener.BeginGetContext(Received, null);
        // Re-arms BeginGetContext after every request so that each post is queued; the exceptions
        // thrown once the listener is closed are swallowed.
        void Received(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                bodies.Enqueue(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.Close();
                listener.BeginGetContext(Received, null);
            }
            catch (ObjectDisposedException) { }
            catch (HttpListenerException) { }
        }

        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            // The first purchase happens before Webhook.cfg exists, and the failed "NOPE" redeem
            // comes after it, so only the second purchase may post. Starting from 50 tokens, two
            // buys at 5 each leave a balance of 40.
            player.Invoke("Evtavel_Shop RequestTokens_Int", 50, "test");
            player.Invoke("Evtavel_Shop RequestBuy", "provisions");
            File.WriteAllText(server.Config("Editable/Webhook/Webhook.cfg"), "WebhookUrl=http://127.0.0.1:" + port + "/hook\nEnableWebhook=true\nServerName=Fenris\n");
            player.Invoke("Evtavel_SR Redeem Request", "NOPE");
            player.Invoke("Evtavel_Shop RequestBuy", "provisions");
            server.WaitFor(() => bodies.Count > 0);
            // The pause gives any extra post time to arrive, so that Assert.Single also catches a
            // duplicate.
            System.Threading.Thread.Sleep(500);
        }
        string body = Assert.Single(bodies);
        Assert.Contains("\"content\":\"**Fenris** | Kit Pack Purchase", body);
        Assert.Contains(Play.SteamId + " purchased provisions for 5 Server Tokens. Balance: 40", body);
    }

    [Fact]
    public void CustomIconsReplaceTheBuiltInOnesUntilAFileIsNoPng()
    {
        // A new GUID-named root for each run keeps the icon files of one run apart from every
        // other run.
        string root = Path.Combine(Path.GetTempPath(), "weltafen-tests", Guid.NewGuid().ToString("N"));
        string assets = Path.Combine(root, "BepInEx", "config", "WeltaFen", "Assets");
        Directory.CreateDirectory(Path.Combine(assets, "Icons"));
        Directory.CreateDirectory(Path.Combine(assets, "Backgrounds"));
        File.WriteAllBytes(Path.Combine(assets, "Icons", "daily.png"), Png);
        File.WriteAllText(Path.Combine(assets, "Icons", "premium.png"), "not a picture");
        File.WriteAllBytes(Path.Combine(assets, "Icons", "webhook.png"), Png);
        File.WriteAllBytes(Path.Combine(assets, "Backgrounds", "daily.png"), Png);

        using var admin = Play.Client(Owner, root);
        // Starting the client writes a README into the Assets folder.
        Assert.True(File.Exists(Path.Combine(assets, "README.txt")));
        admin.Run("key F9");
        string window = admin.Run("show");
        Assert.Contains("(icon EvtavelTheme_backgrounds_daily)", window);
        Assert.Contains("[Daily Rewards] | (icon EvtavelTheme_icons_daily)", window);
        // premium.png holds plain text, so the built-in fallback icon is used for Premium.
        Assert.Contains("[Premium Rewards] | (icon Evtavel fallback premium)", window);
        admin.Run("click Webhook");
        window = admin.Run("show");
        Assert.Contains("(icon EvtavelTheme_icons_webhook)", window);
        // The daily background does not carry over to the Webhook page.
        Assert.DoesNotContain("EvtavelTheme_backgrounds_daily", window);

        // webhook.png is replaced with text, and Reload under Settings then drops the custom icon
        // from the Discord Notifications line.
        File.WriteAllText(Path.Combine(assets, "Icons", "webhook.png"), "not a picture either");
        admin.Run("click Admin");
        admin.Run("click Settings");
        admin.Run("click Reload");
        admin.Run("click Webhook 2");
        Assert.DoesNotContain("EvtavelTheme_icons_webhook", admin.Run("show").Split('\n').Single(l => l.Contains("Discord Notifications")));
    }

    [Fact]
    public void TheSupportApiKeepsAutomaticDeliveryOff()
    {
        // Both grant calls, one for tokens and one for a package, must come back Unavailable with
        // the same message and without success.
        foreach (var result in new[] { EvtavelSupportApi.GrantTokens(Play.SteamId, 10, "tx-1"), EvtavelSupportApi.GrantPackage(Play.SteamId, "starter", "tx-2") })
        {
            Assert.Equal(EvtavelSupportGrantStatus.Unavailable, result.Status);
            Assert.Equal("Automatic delivery is disabled in this release.", result.Message);
            Assert.False(result.Succeeded);
        }
    }
}
