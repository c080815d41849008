// Stand-in for Valheim's networking (ZPackage, ZNet, ZNetPeer, ZRpc, ZRoutedRpc), for the
// Splatform user ids and for the game's chat input field (TMPro, GUIFramework). Routed calls
// travel in ZPackages between peers; a peer's socket is either an in-memory one (MemorySocket,
// for tests) or a TCP connection (TcpSocket, for the host).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Splatform;
using UnityEngine;

/// <summary>One stream of data that is written and read in order, as the game's ZPackage.</summary>
public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage() { Open(); }
    public ZPackage(byte[] data) { Load(data); }

    private void Open()
    {
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    /// <summary>Holds exactly these bytes, read from position 0.</summary>
    public void Load(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        Open();
    }

    public void Clear()
    {
        stream.SetLength(0);
        stream.Position = 0;
    }

    public byte[] GetArray() => stream.ToArray();

    public void Write(int data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");

    public void Write(byte[] data)
    {
        writer.Write(data.Length);
        writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] bytes: Write(bytes); break;
            case ZPackage pkg: Write(pkg); break;
            default: throw new ArgumentException("Cannot send a " + value?.GetType().Name);
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Cannot read a " + type.Name);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

/// <summary>One end of a connection to another game: whoever it is and how to reach it.</summary>
public interface ISocket
{
    string GetHostName();
    void Send(ZPackage pkg);
    bool IsConnected();
}

public class ZRpc
{
    private readonly ISocket socket;
    public ZRpc(ISocket socket) { this.socket = socket; }
    public ISocket GetSocket() => socket;
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ISocket m_socket;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    internal bool ready;

    public ZNetPeer(ISocket socket, long uid)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
    }

    public bool IsReady() => ready && m_socket.IsConnected();
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    public struct CrossNetworkUserInfo
    {
        public PlatformUserID m_id;
    }

    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZNetPeer serverPeer;
    private readonly long worldUid = new System.Random().Next(1, int.MaxValue);
    private static long nextUid = 1000;

    internal long m_uid = NewUid();

    private static long NewUid() => System.Threading.Interlocked.Increment(ref nextUid) * 7919 + DateTime.UtcNow.Ticks % 1000;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(m_uid);
    }

    /// <summary>
    /// Empty in this stub, so Unity's Start call does nothing here; Valheim's ZNet does its startup
    /// work there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>A dedicated server is the game that runs without a graphics device.</summary>
    public bool IsServer() => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    public ZNetPeer GetServerPeer() => serverPeer;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeerByHostName(string host) => m_peers.FirstOrDefault(p => p.m_socket.GetHostName() == host);
    public long GetWorldUID() => worldUid;

    public List<PlayerInfo> GetPlayerList() => m_peers.Where(p => p != serverPeer && p.ready).Select(p => new PlayerInfo
    {
        m_characterID = p.m_characterID,
        m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(Platform.Steam, p.m_socket.GetHostName()) }
    }).ToList();

    /// <summary>Runs on the server when a peer has joined and told who it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer != null) Debug.Log("[Server] " + peer.m_playerName + " (" + peer.m_socket.GetHostName() + ") joined.");
    }

    /// <summary>Server side: a client has joined through this socket.</summary>
    public ZNetPeer Join(ISocket socket, string playerName, long uid = 0)
    {
        var peer = new ZNetPeer(socket, uid != 0 ? uid : NewUid()) { m_playerName = playerName ?? "", ready = true };
        peer.m_characterID = new ZDOID(peer.m_uid, 1);
        (socket as MemorySocket)?.Attach(peer);
        m_peers.Add(peer);
        RPC_PeerInfo(peer.m_rpc);
        return peer;
    }

    /// <summary>Client side: this socket leads to the server.</summary>
    public ZNetPeer Connect(ISocket socket, long serverUid = 0)
    {
        serverPeer = new ZNetPeer(socket, serverUid != 0 ? serverUid : NewUid()) { ready = true };
        (socket as MemorySocket)?.Attach(serverPeer);
        m_peers.Add(serverPeer);
        return serverPeer;
    }

    /// <summary>Server side: accepts game clients on this loopback port.</summary>
    public void Listen(System.Net.IPAddress address, int port) => TcpSocket.Listen(address, port, this);

    /// <summary>Client side: joins the server at this address as the given Steam user.</summary>
    public TcpSocket Connect(string host, int port, string steamId, string playerName)
    {
        TcpSocket socket = TcpSocket.Connect(host, port, steamId, playerName);
        socket.Start(Connect(socket), this);
        return socket;
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        if (peer == serverPeer) serverPeer = null;
        Debug.Log("[Net] " + (peer.m_playerName.Length > 0 ? peer.m_playerName : "server") + " disconnected.");
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    /// <summary>Calls the method on the server (on a server, on itself).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance?.GetServerPeer()?.m_uid ?? m_id, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage message = Message(methodName, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            message.ReadString();
            Handle(m_id, methodName, message.ReadPackage());
        }
        foreach (ZNetPeer peer in ZNet.instance?.GetPeers() ?? new List<ZNetPeer>())
            if (targetPeerID == peer.m_uid || targetPeerID == Everybody) peer.m_socket.Send(new ZPackage(message.GetArray()));
    }

    /// <summary>A call as it travels: the method's name, then its arguments in a package.</summary>
    internal static ZPackage Message(string methodName, object[] parameters)
    {
        var message = new ZPackage();
        message.Write(methodName);
        var args = new ZPackage();
        foreach (object parameter in parameters) args.WriteObject(parameter);
        message.Write(args);
        return new ZPackage(message.GetArray());
    }

    /// <summary>A message that came in from a peer; runs on the main thread.</summary>
    public void Receive(ZNetPeer from, ZPackage message)
    {
        string methodName = message.ReadString();
        Handle(from.m_uid, methodName, message.ReadPackage());
    }

    private void Handle(long sender, string methodName, ZPackage args)
    {
        if (!m_functions.TryGetValue(methodName, out Delegate f)) return;
        try
        {
            var values = new List<object> { sender };
            foreach (var parameter in f.GetType().GetMethod("Invoke").GetParameters().Skip(1))
                values.Add(args.ReadObject(parameter.ParameterType));
            f.DynamicInvoke(values.ToArray());
        }
        catch (Exception e)
        {
            Debug.LogError("[Net] " + methodName + " failed: " + (e.InnerException ?? e));
        }
    }
}

/// <summary>
/// An in-memory connection to another game, for tests: what this game sends is kept in Outbox,
/// and Invoke delivers a call as if the other game had sent it.
/// </summary>
public class MemorySocket : ISocket
{
    private readonly string hostName;
    private ZNetPeer peer;
    public readonly List<ZPackage> Outbox = new List<ZPackage>();

    public MemorySocket(string hostName) { this.hostName = hostName; }

    internal void Attach(ZNetPeer owner) => peer = owner;
    public string GetHostName() => hostName;
    public bool IsConnected() => true;
    public void Send(ZPackage pkg) => Outbox.Add(pkg);

    /// <summary>The arguments of each call this game sent through the socket to the method.</summary>
    public List<ZPackage> Calls(string methodName)
    {
        var calls = new List<ZPackage>();
        foreach (ZPackage message in Outbox)
        {
            var copy = new ZPackage(message.GetArray());
            if (copy.ReadString() == methodName) calls.Add(copy.ReadPackage());
        }
        return calls;
    }

    /// <summary>Delivers a call from the other game to this one.</summary>
    public void Invoke(string methodName, params object[] parameters) =>
        ZRoutedRpc.instance.Receive(peer, ZRoutedRpc.Message(methodName, parameters));
}

/// <summary>
/// A TCP connection between two games on this machine. Each message is an int32 length and a
/// ZPackage; the first message from a client names its Steam ID and player name. Messages that
/// come in are handled on the main thread, in the next frame.
/// </summary>
public class TcpSocket : ISocket
{
    private readonly System.Net.Sockets.TcpClient client;
    private readonly Stream stream;
    private readonly string hostName;
    private volatile bool connected = true;
    public int MessagesIn;

    private TcpSocket(System.Net.Sockets.TcpClient client, string hostName)
    {
        this.client = client;
        this.hostName = hostName;
        stream = client.GetStream();
    }

    public string GetHostName() => hostName;
    public bool IsConnected() => connected;

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try
        {
            lock (stream)
            {
                stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { connected = false; }
    }

    internal static TcpSocket Connect(string host, int port, string steamId, string playerName)
    {
        var client = new System.Net.Sockets.TcpClient();
        client.Connect(host, port);
        var socket = new TcpSocket(client, "0");
        var hello = new ZPackage();
        hello.Write(steamId);
        hello.Write(playerName);
        socket.Send(hello);
        return socket;
    }

    internal static void Listen(System.Net.IPAddress address, int port, ZNet net)
    {
        var listener = new System.Net.Sockets.TcpListener(address, port);
        listener.Start();
        Debug.Log("[Net] Listening on " + address + ":" + port);
        new System.Threading.Thread(() =>
        {
            while (true)
            {
                System.Net.Sockets.TcpClient client = listener.AcceptTcpClient();
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        ZPackage hello = Read(client.GetStream());
                        var socket = new TcpSocket(client, hello.ReadString());
                        string playerName = hello.ReadString();
                        FrameLoop.Post(() => socket.Start(net.Join(socket, playerName), net));
                    }
                    catch (Exception e) { Debug.Log("[Net] Refused a connection: " + e.Message); }
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    internal void Start(ZNetPeer peer, ZNet net)
    {
        new System.Threading.Thread(() =>
        {
            try
            {
                while (true)
                {
                    ZPackage message = Read(stream);
                    System.Threading.Interlocked.Increment(ref MessagesIn);
                    FrameLoop.Post(() => ZRoutedRpc.instance?.Receive(peer, message));
                }
            }
            catch (Exception) { }
            connected = false;
            client.Close();
            FrameLoop.Post(() => net.Disconnect(peer));
        }) { IsBackground = true }.Start();
    }

    private static ZPackage Read(Stream stream)
    {
        int length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
        return new ZPackage(ReadExactly(stream, length));
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n <= 0) throw new EndOfStreamException();
            read += n;
        }
        return buffer;
    }
}

namespace Splatform
{
    public enum Platform { None, Steam }

    public struct PlatformUserID
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => m_platform != Platform.None && !string.IsNullOrEmpty(m_userID);
        public bool TryParseAsUInt64(out ulong value) => ulong.TryParse(m_userID, out value);
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public sealed class LocalUser : IUser
    {
        public PlatformUserID PlatformUserID { get; set; }
    }

    public sealed class DistributionPlatform
    {
        public LocalUser LocalUser { get; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        /// <summary>
        /// A plain property in this stub: setting text raises no onValueChanged event, unlike
        /// TextMeshPro's input field, whose text setter does.
        /// </summary>
        public string text { get; set; } = "";
    }
}

namespace GUIFramework
{
    public class GuiInputField : TMPro.TMP_InputField { }
}
