/*
 * Tests the auto-bonus tier editor in two halves. A server is driven through the player socket
 * from ServerWithPlayer and answers Get and Save calls. A client is driven by UI commands, sends
 * those calls and shows the replies. The JSON the server returns is kept in loaded and saved, then
 * fed to the client by invoking Reply on its ToServer socket. Saves are refused without admin
 * rights, from stale JSON or with out-of-range values; with no server, the editor writes a local
 * preview instead.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WeltaFen.Tests;

public class AutoBonusTests
{
    /// <summary>
    /// Get and Save go from client to server. Reply comes back carrying a success flag, a message
    /// and the tier JSON, in that order.
    /// </summary>
    private const string Get = "CalsafenSR BonusConfig Get", Save = "CalsafenSR BonusConfig Save", Reply = "CalsafenSR BonusConfig Reply";

    /// <summary>
    /// Reads the latest Reply sent to the player, in the order the server writes it: flag, message,
    /// then JSON.
    /// </summary>
    private static (bool Ok, string Message, string Json) Answer(MemorySocket player)
    {
        ZPackage reply = Play.Last(player, Reply);
        return (reply.ReadBool(), reply.ReadString(), reply.ReadString());
    }

    /// <summary>
    /// Round-trips the JSON through AutoBonusConfig.Model and changes only the first tier's name.
    /// Everything else the server sent goes back unchanged, including whatever lets it spot a save
    /// made from outdated JSON.
    /// </summary>
    private static string Renamed(string json, string name)
    {
        var model = fastJSON.JSON.ToObject<AutoBonusConfig.Model>(json);
        model.Tiers[0].Name = name;
        return fastJSON.JSON.ToJSON(model);
    }

    [Fact]
    public void AnAdminLoadsAndSavesTheServerTiers()
    {
        // The setup writes AdminUsers.cfg into a separate server folder before the join, so the
        // captured packages belong to an admin.
        var admin = Play.JoinPackages(setup: s => File.WriteAllText(s.Config("Editable/AdminUsers.cfg"), Play.SteamId + "\n"));
        string loaded, saved;
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            // The admin list is written after the player joined, yet the Save below is accepted.
            // Admin rights are therefore judged from the file as it stands when Save arrives.
            File.WriteAllText(server.Config("Editable/AdminUsers.cfg"), Play.SteamId + "\n");
            player.Invoke(Get);
            (bool ok, _, loaded) = Answer(player);
            Assert.True(ok);
            // The first save starts from the loaded JSON. The second save must start from the JSON
            // in this reply, or it is refused as stale.
            player.Invoke(Save, Renamed(loaded, "Bronze Raven"));
            var answer = Answer(player);
            Assert.Equal((true, "Server tiers saved. Payment delivery is still not connected."), (answer.Ok, answer.Message));
            player.Invoke(Save, Renamed(answer.Json, "Silver Raven"));
            saved = Answer(player).Json;
            // After two saves, Tiers.json holds the second and Tiers.json.bak holds the first.
            Assert.Contains("Silver Raven", File.ReadAllText(server.Config("Editable/AutoBonuses/Tiers.json")));
            Assert.Contains("Bronze Raven", File.ReadAllText(server.Config("Editable/AutoBonuses/Tiers.json.bak")));
        }

        // The server is gone by now, so each reply the client expects is injected by hand from the
        // JSON captured above.
        using var client = Play.Joined(admin);
        client.Run("key F9");
        client.Run("click Auto Bonuses");
        client.Run("click Load Tiers");
        Assert.Single(client.ToServer.Calls(Get));
        client.ToServer.Invoke(Reply, true, "Server tier configuration loaded.", loaded);
        Assert.Contains("Showing server tiers.", client.Run("show"));
        client.Run("click Edit Tiers");
        client.Run("type Display Name Silver Raven");
        client.Run("type Purchase Sigils 500");
        // The badge button labelled None changes the badge; the sent tier below shows it became
        // Gold Contributor.
        client.Run("click None - click to change");
        client.Run("click Save Server Tiers");
        var sent = fastJSON.JSON.ToObject<AutoBonusConfig.Model>(client.ToServer.Calls(Save).Single().ReadString()).Tiers[0];
        Assert.Equal(("Silver Raven", 500, "Gold Contributor"), (sent.Name, sent.PurchaseSigils, sent.FcwBadge));
        client.ToServer.Invoke(Reply, true, "Server tiers saved. Payment delivery is still not connected.", saved);
        string window = client.Run("show");
        Assert.Contains("Silver Raven", window);
        Assert.Contains("Server tiers saved.", window);
    }

    [Fact]
    public void WithoutAServerTheTiersAreALocalPreview()
    {
        using var client = Play.Client("76561190000000001");
        client.Run("key F9");
        client.Run("click Auto Bonuses");
        client.Run("click Load Tiers");
        Assert.Contains("Local preview loaded. This is not server configuration.", client.Run("show"));
        client.Run("click Edit Tiers");
        client.Run("type Display Name Lone Wolf");
        client.Run("click Save Local Preview");
        Assert.Contains("Local preview saved. Server settings are unchanged.", client.Run("show"));
        Assert.Contains("Lone Wolf", File.ReadAllText(client.Config("Editable/AutoBonuses/Tiers.json")));
    }

    [Fact]
    public void BadValuesStrangersAndStaleRevisionsAreRefused()
    {
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            player.Invoke(Get);
            string loaded = Answer(player).Json;
            player.Invoke(Save, Renamed(loaded, "Thief"));
            // Nobody is an admin yet, so the first save is refused.
            Assert.Equal((false, "Server administrator permission required."), (Answer(player).Ok, Answer(player).Message));
            File.WriteAllText(server.Config("Editable/AdminUsers.cfg"), Play.SteamId + "\n");
            player.Invoke(Save, Renamed(loaded, "First"));
            // Both saves start from the same loaded JSON. First succeeds, which makes Second's
            // starting point outdated.
            player.Invoke(Save, Renamed(loaded, "Second"));
            Assert.Equal((false, "Configuration changed. Reload before saving."), (Answer(player).Ok, Answer(player).Message));
        }

        using var client = Play.Client("76561190000000001");
        client.Run("key F9");
        client.Run("click Auto Bonuses");
        client.Run("click Edit Tiers");
        // The negative amount fails the 0 to 1000000 check on the client, so no preview file is
        // written.
        client.Run("type Purchase Sigils -5");
        client.Run("click Save Local Preview");
        Assert.Contains("Sigil amounts must be between 0 and 1000000. Zero means not configured.", client.Run("show"));
        Assert.False(File.Exists(client.Config("Editable/AutoBonuses/Tiers.json")));
    }
}
