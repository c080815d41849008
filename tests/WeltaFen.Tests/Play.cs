using System;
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

    private Play(bool server, string steamId, string root)
    {
        Root = root ?? Path.Combine(Path.GetTempPath(), "weltafen-tests", Guid.NewGuid().ToString("N"));
        // A new game process starts with these unset; here one process plays many games.
        typeof(LogsModule).GetField("logFile", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(ExternalAssetSystem).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Game = server ? Game.StartServer(Root) : Game.StartClient(Root, steamId);
        if (!server) Game.Spawn("Ragnar");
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

    /// <summary>Sends a chat line and returns what the chat printed meanwhile.</summary>
    public string Chat(string line)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { Run("chat " + line); }
        finally { Console.SetOut(console); }
        return output.ToString();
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
        Game.Stop();
        new Harmony("WeltaFen").UnpatchAll("WeltaFen");
    }
}
