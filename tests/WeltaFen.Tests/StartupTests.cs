/*
 * Tests what a fresh start creates. A server writes its config tree with default data, and a
 * client builds the reward window hidden until F9 opens the daily page.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WeltaFen.Tests;

public class StartupTests
{
    [Fact]
    public void ServerStartWritesTheConfigTree()
    {
        using var play = Play.Server();
        foreach (string file in new[] { "ShopData.cfg", "PlayerTokens.json", "AddTokensToPlayer.txt", "OneTimePurchases.data", "KitsData.cfg", "Editable/RewardPacks.json" })
            Assert.True(File.Exists(play.Config(file)), file);
        foreach (string file in new[] { "Editable/DailyRewardsData.cfg", "Editable/DailyRewardsData_PREMIUM.cfg" })
        {
            string[] lines = File.ReadAllLines(play.Config(file));
            // A header line plus 28 days of Wood,1.
            Assert.Equal(29, lines.Length);
            Assert.All(lines.Skip(1), line => Assert.Equal("Wood,1", line));
        }
        Assert.Contains("\"Packs\"", File.ReadAllText(play.Config("Editable/RewardPacks.json")));
    }

    [Fact]
    public void ClientStartBuildsTheWindowClosed()
    {
        using var play = Play.Client();
        Assert.NotNull(EvtavelRewardsUIRoot.HeaderText);
        Assert.False(EvtavelRewardsUIRoot.IsVisible);
        Assert.Equal("(no window is open)\n", play.Run("show"));
    }

    [Fact]
    public void F9OpensTheDailyPageAndEscapeClosesIt()
    {
        using var play = Play.Client();
        play.Run("key F9");
        string window = play.Run("show");
        Assert.Contains("Claim one reward every 24 hours.", window);
        // Each of the 28 days has a row.
        Assert.Equal(28, Enumerable.Range(1, 28).Count(day => window.Contains("Day " + day + " |")));
        play.Run("key Escape");
        Assert.False(EvtavelRewardsUIRoot.IsVisible);
    }
}
