using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ValheimHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeltaFen.Tests;

/// <summary>
/// A game started by the host in a config folder of its own; disposing it ends the game and
/// removes the plug-in's patches.
/// </summary>
public sealed class Play : IDisposable
{
    public const string SteamId = "76561190000000005";
    public readonly string Root;
    public readonly Game Game;

    private Play(bool server, string steamId, string root, bool spawn = true)
    {
        Root = root ?? Path.Combine(Path.GetTempPath(), "weltafen-tests", Guid.NewGuid().ToString("N"));
        FreshProcess();
        Game = server ? Game.StartServer(Root) : Game.StartClient(Root, steamId);
        if (!server && spawn) Game.Spawn("Ragnar");
        Game.Frames();
    }

    /// <summary>
    /// A game process starts with these statics unset; here one process plays many games.
    /// </summary>
    private static void FreshProcess()
    {
        Reset(typeof(LogsModule), "logFile", null);
        Reset(typeof(ExternalAssetSystem), "initialized", false);
        typeof(ExternalAssetSystem).GetMethod("ClearCaches", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        ((IDictionary)typeof(EvtavelDailyDataService).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        foreach (string tier in new[] { "", "_PREMIUM", "_EPIC", "_LEGENDARY" })
        {
            Reset(typeof(WeltaFen), "_currentRewardID" + tier, "NONE");
            Reset(typeof(WeltaFen), "_currentRewardTime" + tier, -99999999);
            Reset(typeof(WeltaFen), "_currentTakenReward" + tier, 0);
            Reset(typeof(WeltaFen), "_dailyRewardData" + tier, new WeltaFen.DailyRewardData());
        }
        Reset(typeof(WeltaFen), "_tokenSyncReceived", false);
        Reset(typeof(WeltaFen), "MyTokens", 0);
        Reset(typeof(WeltaFen), "_adminUsers", new List<string>());
        Reset(typeof(WeltaFen), "_premiumUsers", new List<string>());
        Reset(typeof(WeltaFen), "_playerTokens", new Dictionary<string, int>());
        Reset(typeof(WeltaFen), "_oneTimePurchases", new Dictionary<string, List<string>>());
        ((IDictionary)typeof(WeltaFen).GetNestedType("ZNetScene_Awake_Patch_Shop", BindingFlags.NonPublic).GetField("_lastHourTokens", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        Reset(typeof(EvtavelRewardsUIRoot), "adminPage", "Daily Rewards");
        Reset(typeof(EvtavelRewardsUIRoot), "adminTier", EvtavelUiRewardTier.Daily);
        Reset(typeof(EvtavelRewardsUIRoot), "adminDay", 1);
        Reset(typeof(EvtavelRewardsUIRoot), "adminAccessRole", "Admin");
    }

    private static void Reset(Type type, string field, object value) =>
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    /// <summary>
    /// What a server sends a player who joins it: each call's argument by method. The setup
    /// runs on the server's config folder first.
    /// </summary>
    public static Dictionary<string, object> JoinPackages(string steamId = SteamId, Action<Play> setup = null)
    {
        string root;
        using (var first = Server())
        {
            root = first.Root;
            setup?.Invoke(first);
        }
        using var server = Server(root);
        var socket = new MemorySocket(steamId);
        ZNet.instance.Join(socket, "Ragnar");
        var sent = new Dictionary<string, object>();
        foreach (ZPackage message in socket.Outbox.Select(m => new ZPackage(m.GetArray())))
        {
            string method = message.ReadString();
            ZPackage args = message.ReadPackage();
            sent[method] = method == "Evtavel_Shop Tokens" ? args.ReadInt() : args.ReadPackage();
        }
        return sent;
    }

    /// <summary>A client that has joined a server which sent it these packages.</summary>
    public static Play Joined(Dictionary<string, object> packages, string steamId = SteamId)
    {
        var client = new Play(false, steamId, null, false) { ToServer = new MemorySocket("0") };
        ZNet.instance.Connect(client.ToServer);
        client.Receive(packages);
        client.Game.Spawn("Ragnar");
        client.Game.Frames();
        return client;
    }

    public MemorySocket ToServer;

    public void Receive(Dictionary<string, object> packages)
    {
        foreach (var sent in packages)
            ToServer.Invoke(sent.Key, sent.Value is ZPackage pkg ? new ZPackage(pkg.GetArray()) : sent.Value);
        Game.Frames();
    }

    public static Play Server(string root = null) => new Play(true, "", root);
    public static Play Client(string steamId = SteamId, string root = null) => new Play(false, steamId, root);

    public string Config(string relative) => Path.Combine(Game.ConfigPath, "WeltaFen", relative);

    public string Run(string command)
    {
        var output = new StringWriter();
        Game.Run(command, output);
        return output.ToString();
    }

    /// <summary>Sends a chat line and returns what the game printed meanwhile.</summary>
    public string Chat(string line) => Printed(() => Run("chat " + line));

    /// <summary>What the game prints while the action runs.</summary>
    public static string Printed(Action action)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>A server with a player who has joined through the returned socket.</summary>
    public static (Play Server, MemorySocket Player) ServerWithPlayer(string steamId = SteamId)
    {
        var server = Server();
        var socket = new MemorySocket(steamId);
        ZNet.instance.Join(socket, "Ragnar");
        return (server, socket);
    }

    /// <summary>Plays frames, in real time, until the condition holds.</summary>
    public void WaitFor(Func<bool> condition, int seconds = 15)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out waiting.");
            Game.Frames();
            System.Threading.Thread.Sleep(50);
        }
    }

    /// <summary>The arguments of the last call sent through the socket to the method.</summary>
    public static ZPackage Last(MemorySocket socket, string method) => socket.Calls(method).Last();

    public void Dispose()
    {
        // The game process would end here, and its file watcher with it.
        var watcher = (FileSystemWatcher)typeof(WeltaFen).GetField("fsw", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        if (Game.IsServer && watcher != null)
        {
            watcher.Dispose();
            System.Threading.Thread.Sleep(100);
        }
        Game.Stop();
        new Harmony("WeltaFen").UnpatchAll("WeltaFen");
    }
}
