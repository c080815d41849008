using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValheimHost;

// The host: starts a dedicated server or a game client with the plug-in, plays about 20 frames a
// second and runs the commands typed on standard input, one a line.
string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
if (mode != "server" && mode != "client")
{
    Console.WriteLine("Usage: ValheimHost server|client [--root DIR] [--port 2456] [--address 127.0.0.1] [--steamid ID] [--name NAME]");
    return 1;
}
string root = Option("--root", mode + "-root");
int port = int.Parse(Option("--port", "2456"));
string steamId = Option("--steamid", "76561190000000001");
string name = Option("--name", "Ragnar");
string address = Option("--address", "127.0.0.1");

Game game = mode == "server" ? Game.StartServer(root) : Game.StartClient(root, steamId);
Console.WriteLine("[Host] " + mode + " started; config folder " + game.ConfigPath);
if (game.IsServer) ZNet.instance.Listen(IPAddress.Parse(address), port);
else
{
    try
    {
        // The player spawns once the server's first messages are in.
        TcpSocket server = ZNet.instance.Connect(address, port, steamId, name);
        Console.WriteLine("[Host] Connected to " + address + ":" + port);
        for (int i = 0; i < 100 && server.MessagesIn == 0; i++) { game.Frames(); Thread.Sleep(50); }
        for (int i = 0; i < 5; i++) { game.Frames(); Thread.Sleep(50); }
    }
    catch (SocketException)
    {
        Console.WriteLine("[Host] No server at " + address + ":" + port + "; playing without one.");
    }
    game.Spawn(name);
}
game.Frames();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
}) { IsBackground = true }.Start();

// One command at a time, a few frames apart, so that answers from the other game are in
// before the next command runs.
int pause = 0;
while (true)
{
    if (pause-- <= 0 && lines.TryTake(out string line))
    {
        if (!game.Run(line, Console.Out)) return 0;
        Console.Out.Flush();
        pause = 4;
    }
    game.Frames();
    Thread.Sleep(50);
}

string Option(string flag, string fallback)
{
    int i = Array.IndexOf(args, flag);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}
