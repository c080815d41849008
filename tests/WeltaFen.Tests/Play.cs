using System;
using System.IO;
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
    public readonly string Root = Path.Combine(Path.GetTempPath(), "weltafen-tests", Guid.NewGuid().ToString("N"));
    public readonly Game Game;

    private Play(bool server, string steamId)
    {
        Game = server ? Game.StartServer(Root) : Game.StartClient(Root, steamId);
        if (!server) Game.Spawn("Ragnar");
        Game.Frames();
    }

    public static Play Server() => new Play(true, "");
    public static Play Client(string steamId = SteamId) => new Play(false, steamId);

    public string Config(string relative) => Path.Combine(Game.ConfigPath, "WeltaFen", relative);

    public string Run(string command)
    {
        var output = new StringWriter();
        Game.Run(command, output);
        return output.ToString();
    }

    public void Dispose()
    {
        Game.Stop();
        new Harmony("WeltaFen").UnpatchAll("WeltaFen");
    }
}
