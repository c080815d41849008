/*
 * Tests the daily-reward calendar on a joined client. The server's DailyRewardsData.cfg is written
 * in a JoinPackages setup and reaches the client through the join packages. A claim gives the
 * item, records progress in the player's custom data and sends a log line to the server. The first
 * line of the file holds a reward set ID and a cooldown in seconds; each line after it holds one
 * day as prefab and amount.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WeltaFen.Tests;

public class CalendarTests
{
    /// <summary>
    /// Finds a day's row by its "Day N |" prefix. First throws if that day is missing, which fails
    /// the test.
    /// </summary>
    private static string Day(string window, int day) => window.Split('\n').First(l => l.Trim().StartsWith("Day " + day + " |"));

    [Fact]
    public void ClaimGivesTheItemAndMarksTheDay()
    {
        // Day 1 gives Stone x7 and day 2 gives Wood x1. Day 3 has a non-numeric amount, and 25
        // more lines make 28 days.
        using var client = Play.Joined(Play.JoinPackages(setup: s => File.WriteAllText(s.Config("Editable/DailyRewardsData.cfg"),
            "Daily,86400\nStone,7\nWood,1\nWood,lots\n" + string.Concat(Enumerable.Repeat("Wood,1\n", 25)))));
        client.Run("key F9");
        Assert.Contains("[Claim]", Day(client.Run("show"), 1));
        client.Run("click Claim");

        string window = client.Run("show");
        Assert.Contains("Stone x7", client.Run("inv"));
        Assert.Contains("[CLAIMED] (off)", Day(window, 1));
        // Right after a claim, day 2 waits the full 86400 seconds, shown as 01D 00S.
        Assert.Contains("01D 00S", Day(window, 2));
        Assert.Contains("Invalid config", Day(window, 3));
        // Progress is kept as strings: the last day taken and the reward set it belongs to.
        Assert.Equal("1", client.Game.Player.m_customData["Evtavel_SR_LastRewardsTaken"]);
        Assert.Equal("Daily", client.Game.Player.m_customData["Evtavel_SR_LastRewardsID"]);
        Assert.Contains("took reward 1 (Stone x7)", client.ToServer.Calls("UL ServerRewards Log").Single().ReadString());
    }

    [Fact]
    public void TheNextDayWaitsForTheCooldownWhichSettingsCanChange()
    {
        using var client = Play.Joined(Play.JoinPackages());
        client.Run("key F9");
        client.Run("click Claim");
        Assert.DoesNotContain("[Claim]", client.Run("show"));
        // After 86390 of 86400 seconds, day 2 shows 10 seconds left; the next 10 seconds unlock
        // it. Clicking Daily Rewards redraws the page.
        client.Run("skip 86390");
        client.Run("click Daily Rewards");
        Assert.Contains("10S", Day(client.Run("show"), 2));
        client.Run("skip 10");
        client.Run("click Daily Rewards");
        client.Run("click Claim");
        // The default file gives Wood x1 on each day, so two claims make Wood x2.
        Assert.Contains("Wood x2", client.Run("inv"));

        // A two-hour cooldown in Settings.json overrides the 86400 seconds in the reward data, so
        // 7200 seconds unlock day 3.
        File.WriteAllText(client.Config("Editable/Settings.json"), "{\n  \"RewardCooldownHours\": 2\n}\n");
        client.Run("skip 7200");
        client.Run("click Daily Rewards");
        Assert.Contains("[Claim]", Day(client.Run("show"), 3));
    }

    [Fact]
    public void PremiumIsRefusedUnlessTheServerListsThePlayer()
    {
        using (var refused = Play.Joined(Play.JoinPackages()))
        {
            refused.Run("key F9");
            refused.Run("click Premium Rewards");
            Assert.Contains("Premium rewards are not available for this account.", refused.Run("show"));
        }

        using var granted = Play.Joined(Play.JoinPackages(setup: s => File.WriteAllText(s.Config("Editable/PremiumUsers.cfg"), Play.SteamId + "\n")));
        granted.Run("key F9");
        granted.Run("click Premium Rewards");
        Assert.Contains("[Claim]", Day(granted.Run("show"), 1));
        granted.Run("click Claim");
        // Premium progress uses the same key with a _PREMIUM suffix.
        Assert.Equal("1", granted.Game.Player.m_customData["Evtavel_SR_LastRewardsTaken_PREMIUM"]);
        Assert.Contains("Wood x1", granted.Run("inv"));
    }

    [Fact]
    public void ANewRewardSetStartsAgainAtDayOne()
    {
        var winter = Play.JoinPackages(setup: s => File.WriteAllText(s.Config("Editable/DailyRewardsData.cfg"),
            "Winter,86400\n" + string.Concat(Enumerable.Repeat("Honey,2\n", 28))));
        using var client = Play.Joined(Play.JoinPackages());
        client.Run("key F9");
        client.Run("click Claim");
        // A different reward set ID arrives after day 1 was claimed. The taken count drops back to
        // 0 and the new ID is stored.
        client.Receive(winter);
        client.Run("click Daily Rewards");
        Assert.Contains("[Claim]", Day(client.Run("show"), 1));
        Assert.Equal("0", client.Game.Player.m_customData["Evtavel_SR_LastRewardsTaken"]);
        Assert.Equal("Winter", client.Game.Player.m_customData["Evtavel_SR_LastRewardsID"]);
    }
}
