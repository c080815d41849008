/*
 * Tests redeem codes as a request, grant and acknowledgement exchange. The client sends the typed
 * code and the server answers with a grant package. The client then gives the items and sends an
 * ack, and the server records the use and replies with Result. The server half and client half run
 * separately: the grant is captured from the server and replayed into the client.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WeltaFen.Tests;

public class RedeemTests
{
    private const string Grant = "Evtavel_SR Redeem Grant", Result = "Evtavel_SR Redeem Result";

    /// <summary>
    /// Adds "ok: " only when the success flag is set, so a refusal compares as the bare message.
    /// </summary>
    private static string Answer(MemorySocket player)
    {
        ZPackage result = Play.Last(player, Result);
        return (result.ReadBool() ? "ok: " : "") + result.ReadString();
    }

    [Fact]
    public void ACodeIsRedeemedOnBothSides()
    {
        ZPackage grant;
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            // A fresh server writes a default codes file that includes EVTAVEL-FEHU.
            Assert.Contains("EVTAVEL-FEHU", File.ReadAllText(server.Config("Editable/Redeem/RedeemCodes.json")));
            // The lowercase request still matches. The grant and the ack use the stored upper-case
            // code.
            player.Invoke("Evtavel_SR Redeem Request", "evtavel-fehu");
            grant = player.Calls(Grant).Single().ReadPackage();
            // The use is counted and the claimant recorded once the ack arrives, as the file
            // checks below show.
            player.Invoke("Evtavel_SR Redeem Ack", "EVTAVEL-FEHU", true);
            Assert.Equal("ok: Code redeemed successfully.", Answer(player));
            var codes = fastJSON.JSON.ToObject<RedeemSystem.RedeemCodesData>(File.ReadAllText(server.Config("Editable/Redeem/RedeemCodes.json")));
            var code = codes.Codes.Single(c => c.Code == "EVTAVEL-FEHU");
            Assert.Equal(1, code.Used);
            Assert.Equal(new[] { Play.SteamId }, code.ClaimedSteamIDs);
            Assert.Contains("\"SteamID\": \"" + Play.SteamId + "\"", File.ReadAllText(server.Config("Internal/RedeemClaims.json")));
        }

        using var client = Play.Joined(Play.JoinPackages());
        client.Run("key F9");
        client.Run("click Redeem");
        client.Run("type ENTER-CODE-HERE Evtavel-Fehu");
        client.Run("click Redeem Reward");
        // The client sends the code exactly as typed, in mixed case.
        Assert.Equal("Evtavel-Fehu", client.ToServer.Calls("Evtavel_SR Redeem Request").Single().ReadString());
        client.ToServer.Invoke(Grant, new ZPackage(grant.GetArray()));
        // The grant gives exactly these three stacks, in this order.
        Assert.Equal("Coins x100\nWood x25\nStone x25\n", client.Run("inv"));
        ZPackage ack = client.ToServer.Calls("Evtavel_SR Redeem Ack").Single();
        Assert.Equal(("EVTAVEL-FEHU", true), (ack.ReadString(), ack.ReadBool()));
        client.ToServer.Invoke(Result, true, "Code redeemed successfully.");
        Assert.Contains("Code redeemed successfully.", client.Run("show"));
    }

    [Fact]
    public void RefusedCodesSayWhy()
    {
        var (server, player) = Play.ServerWithPlayer();
        using (server)
        {
            // Each code triggers one refusal; LAST and ONCE are used further down.
            File.WriteAllText(server.Config("Editable/Redeem/RedeemCodes.json"), @"{ ""Codes"": [
                { ""Code"": ""OFF"", ""Disabled"": true, ""Rewards"": [ { ""Prefab"": ""Wood"", ""Amount"": 1 } ] },
                { ""Code"": ""OLD"", ""ExpirationUtc"": ""2020-01-01T00:00:00Z"", ""Rewards"": [ { ""Prefab"": ""Wood"", ""Amount"": 1 } ] },
                { ""Code"": ""VIP"", ""AllowedSteamIDs"": [ ""76561190000000009"" ], ""Rewards"": [ { ""Prefab"": ""Wood"", ""Amount"": 1 } ] },
                { ""Code"": ""FULL"", ""MaxUses"": 1, ""Used"": 1, ""Rewards"": [ { ""Prefab"": ""Wood"", ""Amount"": 1 } ] },
                { ""Code"": ""BAD"", ""Rewards"": [ { ""Prefab"": ""Unobtainium"", ""Amount"": 1 } ] },
                { ""Code"": ""LAST"", ""MaxUses"": 1, ""Rewards"": [ { ""Prefab"": ""Wood"", ""Amount"": 1 } ] },
                { ""Code"": ""ONCE"", ""MaxUses"": 0, ""Rewards"": [ { ""Prefab"": ""Wood"", ""Amount"": 1 } ] } ] }");
            // Each code is requested in turn and must be refused with its own message.
            foreach (var (code, answer) in new[] { ("NOPE", "Code does not exist."), ("OFF", "Code disabled."), ("OLD", "Code expired."),
                ("VIP", "SteamID not allowed."), ("FULL", "Usage limit reached."), ("BAD", "Reward configuration invalid.") })
            {
                player.Invoke("Evtavel_SR Redeem Request", code);
                Assert.Equal(answer, Answer(player));
            }
            player.Invoke("Evtavel_SR Redeem Request", "ONCE");
            player.Invoke("Evtavel_SR Redeem Ack", "ONCE", true);
            // Once this player's claim is acked, the same player asking again is refused.
            player.Invoke("Evtavel_SR Redeem Request", "ONCE");
            Assert.Equal("You already redeemed this code.", Answer(player));

            var other = new MemorySocket("76561190000000006");
            ZNet.instance.Join(other, "Bjorn");
            // The first player requests LAST without acking. That request already fills its single
            // use, so the second player is refused.
            player.Invoke("Evtavel_SR Redeem Request", "LAST");
            other.Invoke("Evtavel_SR Redeem Request", "LAST");
            Assert.Equal("Usage limit reached.", Answer(other));

            // Truncated JSON leaves every code unknown, and the server does not rewrite the broken
            // file.
            string broken = "{ \"Codes\": [ { \"Code\": \"MINE\" ";
            File.WriteAllText(server.Config("Editable/Redeem/RedeemCodes.json"), broken);
            player.Invoke("Evtavel_SR Redeem Request", "EVTAVEL-FEHU");
            Assert.Equal("Code does not exist.", Answer(player));
            Assert.Equal(broken, File.ReadAllText(server.Config("Editable/Redeem/RedeemCodes.json")));
        }

        using var client = Play.Joined(Play.JoinPackages());
        client.Run("key F9");
        client.Run("click Redeem");
        // An empty code is refused on the client, and no request is sent.
        client.Run("click Redeem Reward");
        Assert.Contains("Enter a reward code.", client.Run("show"));
        Assert.Empty(client.ToServer.Calls("Evtavel_SR Redeem Request"));
        client.ToServer.Invoke(Result, false, "Code expired.");
        Assert.Contains("Code expired.", client.Run("show"));
    }
}
