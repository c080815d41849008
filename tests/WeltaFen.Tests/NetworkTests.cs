/*
 * Tests the messages a server sends at join and again when its config files change, and that a
 * client reads them. Messages are taken from a MemorySocket's calls or outbox. Kits, shop and
 * daily rewards arrive as compressed packages; tokens arrive as a plain int.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WeltaFen.Tests;

public class NetworkTests
{
    [Fact]
    public void JoinSyncSendsKitsShopTokensAndRewardsThatTheClientReads()
    {
        using (var server = Play.Server())
        {
            // Even a socket with ID "0" gets a token count at join, here zero.
            var nobody = new MemorySocket("0");
            ZNet.instance.Join(nobody, "Guest");
            Assert.Equal(0, Play.Last(nobody, "Evtavel_Shop Tokens").ReadInt());
        }

        string tokens = null;
        var packages = Play.JoinPackages(setup: server =>
        {
            File.WriteAllText(server.Config("KitsData.cfg"), "[Starter:ALL:600]\nWood,5\n");
            // Only the path is kept, so the token file can be read after JoinPackages has stopped
            // the server.
            tokens = server.Config("PlayerTokens.json");
        });
        // Joining adds the player to PlayerTokens.json with a balance of 0.
        Assert.Contains("\"" + Play.SteamId + "\": 0", File.ReadAllText(tokens));
        // A join sends exactly these four messages.
        Assert.Equal(new[] { "WeltaFen Kits", "Evtavel_Shop Accept", "Evtavel_Shop Tokens", "WeltaFen Accept" }.OrderBy(x => x), packages.Keys.OrderBy(x => x));
        Assert.Equal(0, packages["Evtavel_Shop Tokens"]);
        ZPackage rewards = new ZPackage(((ZPackage)packages["WeltaFen Accept"]).GetArray());
        // The reward message decompresses to a leading string, skipped here, then the reward JSON.
        // The default set has 28 days.
        rewards.Decompress();
        rewards.ReadString();
        Assert.Equal(28, fastJSON.JSON.ToObject<WeltaFen.DailyRewardData>(rewards.ReadString()).Rewards.Count);

        // Replacing the token count checks that the client shows the number it was sent, not one
        // it works out itself.
        packages["Evtavel_Shop Tokens"] = 40;
        using var client = Play.Joined(packages);
        Assert.Contains("Starter", client.Chat("/kits"));
        client.Run("key F9");
        Assert.Contains("Server Tokens: 40", client.Run("show"));
    }

    [Fact]
    public void TokensFromTheAdminFileReachTheJoinedPlayer()
    {
        var (server, socket) = Play.ServerWithPlayer();
        using var _ = server;
        // A line of SteamID and amount is picked up by the server's file watcher. The watcher
        // sends a second Tokens call, after the one from the join, then empties the file.
        File.WriteAllText(server.Config("AddTokensToPlayer.txt"), Play.SteamId + " 50");
        server.WaitFor(() => socket.Calls("Evtavel_Shop Tokens").Count == 2);
        Assert.Equal(50, Play.Last(socket, "Evtavel_Shop Tokens").ReadInt());
        Assert.Equal("", File.ReadAllText(server.Config("AddTokensToPlayer.txt")));
        Assert.Contains("\"" + Play.SteamId + "\": 50", File.ReadAllText(server.Config("PlayerTokens.json")));
    }

    [Fact]
    public void ChangedConfigFilesReachEveryJoinedClient()
    {
        var (server, socket) = Play.ServerWithPlayer();
        using var _ = server;
        File.WriteAllText(server.Config("KitsData.cfg"), "[Hunter:ALL:60]\nFlint,3\n");
        File.WriteAllText(server.Config("ShopData.cfg"), "[Bundle=5=#ffffff=false]\nAmber,2\n");
        File.WriteAllText(server.Config("Editable/DailyRewardsData.cfg"), "Winter,86400\n" + string.Concat(Enumerable.Repeat("Stone,2\n", 28)));
        // Each message must be sent more than once, meaning it was resent after the join because
        // the file changed.
        server.WaitFor(() => socket.Calls("WeltaFen Kits").Count > 1 && socket.Calls("Evtavel_Shop Accept").Count > 1 && socket.Calls("WeltaFen Accept").Count > 1);

        Assert.Contains("Hunter", Read(Play.Last(socket, "WeltaFen Kits")));
        Assert.Contains("Bundle", Read(Play.Last(socket, "Evtavel_Shop Accept")));
        // Here the socket holds the call's arguments, so the compressed rewards package is read
        // out of them first.
        ZPackage rewards = Play.Last(socket, "WeltaFen Accept").ReadPackage();
        rewards.Decompress();
        rewards.ReadString();
        Assert.Contains("Winter", rewards.ReadString());
    }

    [Fact]
    public void ClientLogLinesLandInTheServerLog()
    {
        // The log line is captured on a client, then replayed into a separate server to check that
        // it reaches Logs/ServerRewards.log.
        var lines = new List<ZPackage>();
        using (var client = Play.Client())
        {
            var toServer = new MemorySocket("0");
            ZNet.instance.Connect(toServer);
            LogsModule.SendLogsToSS("Ragnar opened the chest");
            lines.AddRange(toServer.Calls("UL ServerRewards Log"));
        }
        var (server, socket) = Play.ServerWithPlayer();
        using var _ = server;
        socket.Invoke("UL ServerRewards Log", lines.Single().ReadString());
        Assert.Contains("Ragnar opened the chest", File.ReadAllText(server.Config("Logs/ServerRewards.log")));
    }

    /// <summary>
    /// Unwraps call arguments: an inner compressed package whose first string is the config text.
    /// </summary>
    private static string Read(ZPackage args)
    {
        ZPackage pkg = args.ReadPackage();
        pkg.Decompress();
        return pkg.ReadString();
    }
}
