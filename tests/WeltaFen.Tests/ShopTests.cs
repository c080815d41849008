/*
 * Tests the token shop: hourly tokens, the token item, buying kit packs and the chat kits. Each
 * client half records the requests sent to its ToServer socket. Each server half replays those
 * requests through the socket from ServerWithPlayer and reads the answers. Purchase answers arrive
 * as a compressed package holding a flag and a text.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WeltaFen.Tests;

public class ShopTests
{
    /// <summary>
    /// ResponceBuy arguments hold a compressed package: the success flag, then the message.
    /// </summary>
    private static (bool Ok, string Text) Answer(ZPackage args)
    {
        ZPackage pkg = args.ReadPackage();
        pkg.Decompress();
        return (pkg.ReadBool(), pkg.ReadString());
    }

    [Fact]
    public void AnHourOfPlayEarnsTheHourlyTokens()
    {
        using (var client = Play.Joined(Play.JoinPackages()))
        {
            // An hour of play sends exactly one token request. The client prints the earned
            // message when the new count of 10 arrives.
            client.Run("skip 3600");
            Assert.Single(client.ToServer.Calls("Evtavel_Shop RequestTokens"));
            Assert.Contains("You earned 10 Server Tokens.", Play.Printed(() => client.ToServer.Invoke("Evtavel_Shop Tokens", 10)));
        }
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            player.Invoke("Evtavel_Shop RequestTokens");
            Assert.Equal(10, Play.Last(player, "Evtavel_Shop Tokens").ReadInt());
            // A second request straight after still leaves the balance at 10, so the same hour is
            // not granted twice.
            player.Invoke("Evtavel_Shop RequestTokens");
            Assert.Equal(10, Play.Last(player, "Evtavel_Shop Tokens").ReadInt());
        }
    }

    [Fact]
    public void RightClickingTheTokenItemAddsItToTheBalance()
    {
        ZPackage used;
        using (var client = Play.Joined(Play.JoinPackages()))
        {
            client.Run("give ServerTokens 5");
            client.Run("rclick ServerTokens");
            // Right-clicking uses up the whole stack; the request carries an int and a string.
            Assert.Equal("(empty)\n", client.Run("inv"));
            used = client.ToServer.Calls("Evtavel_Shop RequestTokens_Int").Single();
        }
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            player.Invoke("Evtavel_Shop RequestTokens_Int", used.ReadInt(), used.ReadString());
            Assert.Equal(5, Play.Last(player, "Evtavel_Shop Tokens").ReadInt());
            Assert.Contains("\"" + Play.SteamId + "\": 5", File.ReadAllText(server.Config("PlayerTokens.json")));
        }
    }

    [Fact]
    public void BuyingAKitPackTakesTheTokensAndDeliversTheItems()
    {
        var packages = Play.JoinPackages();
        // Starting with 30 tokens makes the pack show a Buy button.
        packages["Evtavel_Shop Tokens"] = 30;
        string packId;
        using (var client = Play.Joined(packages))
        {
            client.Run("key F9");
            client.Run("click Kit Packs");
            Assert.Contains("[Buy]", client.Run("show"));
            client.Run("click Buy");
            packId = client.ToServer.Calls("Evtavel_Shop RequestBuy").Single().ReadString();
        }

        ZPackage answer;
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            // The fresh server's balance starts at 0, so it is topped up to 30 first.
            player.Invoke("Evtavel_Shop RequestTokens_Int", 30, "test");
            player.Invoke("Evtavel_Shop RequestBuy", packId);
            answer = Play.Last(player, "Evtavel_Shop ResponceBuy").ReadPackage();
            // 30 minus 20 shows the starter pack costs 10.
            Assert.Equal(20, Play.Last(player, "Evtavel_Shop Tokens").ReadInt());
            // Pack ID starter is recorded as a one-time purchase.
            Assert.Contains("starter", File.ReadAllText(server.Config("OneTimePurchases.data")));
        }

        using var buyer = Play.Joined(Play.JoinPackages());
        buyer.ToServer.Invoke("Evtavel_Shop ResponceBuy", answer);
        Assert.Equal("Wood x50\nStone x50\nResin x20\n", buyer.Run("inv"));

        string packs = buyer.Config("Editable/RewardPacks.json");
        // Relabelling Repeatable in the client's RewardPacks.json changes the tag shown when the
        // Kit Packs page is opened.
        File.WriteAllText(packs, File.ReadAllText(packs).Replace("\"Repeatable\"", "\"SPECIAL\""));
        buyer.Run("key F9");
        buyer.Run("click Kit Packs");
        Assert.Contains("[Provisions Pack] | (icon Evtavel fallback kit_packs) | SPECIAL", buyer.Run("show"));
    }

    [Fact]
    public void RefusedPurchasesSayWhy()
    {
        ZPackage again;
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            File.WriteAllText(server.Config("ShopData.cfg"), "[Bundle=5=#ffffff=false]\nAmber,2\n");
            // Waits for the changed shop list to be resent so that Bundle exists.
            server.WaitFor(() => player.Calls("Evtavel_Shop Accept").Count > 1);
            // Trace: 16 tokens, minus 5 for Bundle is 11, minus 10 for starter is 1. The repeat
            // starter is refused as one-time, and traders costs more than 1.
            player.Invoke("Evtavel_Shop RequestTokens_Int", 16, "test");
            player.Invoke("Evtavel_Shop RequestBuy", "Bundle");
            Assert.True(Answer(Play.Last(player, "Evtavel_Shop ResponceBuy")).Ok);
            player.Invoke("Evtavel_Shop RequestBuy", "starter");
            player.Invoke("Evtavel_Shop RequestBuy", "starter");
            again = Play.Last(player, "Evtavel_Shop ResponceBuy");
            // Read from a copy, so again is still unread when it is replayed to the client below.
            Assert.Equal((false, "You already bought this item"), Answer(new ZPackage(again.GetArray())));
            player.Invoke("Evtavel_Shop RequestBuy", "traders");
            Assert.Equal((false, "Not enough tokens"), Answer(Play.Last(player, "Evtavel_Shop ResponceBuy")));
            player.Invoke("Evtavel_Shop RequestBuy", "nothing");
            Assert.Equal((false, "Reward Pack is not configured"), Answer(Play.Last(player, "Evtavel_Shop ResponceBuy")));
        }

        using var client = Play.Joined(Play.JoinPackages());
        Assert.Contains("Failed to buy item: You already bought this item", Play.Printed(() => client.ToServer.Invoke("Evtavel_Shop ResponceBuy", again.ReadPackage())));
    }

    [Fact]
    public void ChatKitsListGiveAndWaitForTheirCooldown()
    {
        // Kit header is name, ALL and a 600-second cooldown. The space in "Stone, 2" is tolerated.
        using var client = Play.Joined(Play.JoinPackages(setup: s => File.WriteAllText(s.Config("KitsData.cfg"), "[Starter:ALL:600]\nWood,5\nStone, 2\n")));
        string list = client.Chat("/kits");
        Assert.Contains("Starter</color> (<color=green>+</color>)", list);
        Assert.Contains("Wood <color=yellow>x5</color>", list);
        Assert.Contains("Added kit Starter.", client.Chat("/kit Starter"));
        Assert.Equal("Wood x5\nStone x2\n", client.Run("inv"));
        Assert.Contains("You already have this kit.", client.Chat("/kit Starter"));
        // The 600-second cooldown is shown as 10m 00s.
        Assert.Contains("10m 00s left", client.Chat("/kits"));
        Assert.Contains("Kit Nothing not found.", client.Chat("/kit Nothing"));
        client.Run("skip 600");
        Assert.Contains("Added kit Starter.", client.Chat("/kit Starter"));
    }
}
