// Stand-in for the game: ZNet (the world's network: server or client, peers, admins, world time,
// the world being played), ZNetPeer, ZRpc, the peer socket, World and FileHelpers. Nothing goes to
// other machines: remote peers are records, and what is sent to them is logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource
    {
        Local,
        Cloud
    }
}

/// <summary>A world: its name, seed, uid and where it is saved.</summary>
public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    /// <summary>The folder the world's files are kept in (worlds_local under the save folder).</summary>
    public string m_saveFolder;

    public World(string name, string seedName, long uid)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        m_uid = uid;
        m_saveFolder = Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds_local");
    }

    public string GetDBPath()
    {
        return Path.Combine(m_saveFolder, m_name + ".db");
    }

    public string GetMetaPath()
    {
        return Path.Combine(m_saveFolder, m_name + ".fwl");
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>The socket of a peer of this process: it only knows its host name.</summary>
public class ZSocketStandIn : ISocket
{
    private readonly string m_hostName;

    public ZSocketStandIn(string hostName) { m_hostName = hostName; }

    public string GetHostName() { return m_hostName; }
}

/// <summary>A peer's connection, to a remote machine: ZRoutedRpc logs what it would send on it.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket) { m_socket = socket; }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos = Vector3.zero;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }

    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed
    }

    public static ZNet instance;

    public static bool m_loadError;

    private static World m_world;
    private static bool m_startAsServer = true;
    private static bool m_dedicated;
    private static bool m_openServer;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private static long s_uid;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition = Vector3.zero;
    private bool m_isServer;
    private string m_hostName = "";

    public static World World => m_world;

    /// <summary>There is no other player: a server that takes no connections.</summary>
    public static bool IsSinglePlayer => m_startAsServer && !m_openServer;

    /// <summary>
    /// Chooses the world to start before the ZNet component wakes (what the game's start menu
    /// does): the world, whether this process hosts it, whether it takes connections (others can
    /// join: not single player), whether it is a dedicated server, and this player's uid and host
    /// name. The world's save folder is made.
    /// </summary>
    public static void SetServer(World world, bool server, bool openServer, bool dedicated, long uid, string hostName)
    {
        m_world = world;
        m_startAsServer = server;
        m_openServer = openServer;
        m_dedicated = dedicated;
        s_uid = uid;
        s_hostName = hostName;
        if (world != null) Directory.CreateDirectory(world.m_saveFolder);
    }

    private static string s_hostName = "";

    public static long GetUID() { return s_uid; }

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance != null && instance.IsServer()) return ConnectionStatus.Connected;
        return m_connectionStatus;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = m_startAsServer;
        m_hostName = s_hostName;
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_zdoMan = new ZDOMan(s_uid);
        m_routedRpc.SetUID(s_uid);
        // The host is an admin of its own world.
        if (m_isServer && !string.IsNullOrEmpty(m_hostName)) m_adminList.Add(m_hostName);
        // The server makes the world's generator from the world's seed.
        if (m_isServer && m_world != null) new WorldGenerator(m_world);
        if (m_isServer) LoadWorld();
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        m_peers.Clear();
        m_connectionStatus = ConnectionStatus.None;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() { return m_isServer; }

    public bool IsDedicated() { return m_dedicated; }

    public string GetWorldName() { return m_world != null ? m_world.m_name : ""; }

    public long GetWorldUID() { return m_world != null ? m_world.m_uid : 0L; }

    public double GetTimeSeconds() { return m_netTime; }

    public DateTime GetTime() { return new DateTime((long)(m_netTime * 1000.0) * 10000L); }

    public void SetNetTime(double time) { m_netTime = time; }

    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }

    public List<ZNetPeer> GetPeers() { return new List<ZNetPeer>(m_peers); }

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_uid == uid) return peer;
        }
        return null;
    }

    public ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (ReferenceEquals(peer.m_rpc, rpc)) return peer;
        }
        return null;
    }

    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    public bool LocalPlayerIsAdminOrHost() { return m_isServer || IsAdmin(m_hostName); }

    /// <summary>
    /// A peer connects: its connection sends its peer info (uid, player name, character id,
    /// position), which the server takes in as the game does.
    /// </summary>
    public ZNetPeer Connect(string hostName, long uid, string playerName, ZDOID characterID, Vector3 refPos)
    {
        ZNetPeer peer = new ZNetPeer(new ZSocketStandIn(hostName), false);
        m_peers.Add(peer);
        ZPackage pkg = new ZPackage();
        pkg.Write(uid);
        pkg.Write(playerName);
        pkg.Write(characterID);
        pkg.Write(refPos);
        pkg.SetPos(0);
        RPC_PeerInfo(peer.m_rpc, pkg);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => ReferenceEquals(p.m_rpc, rpc));
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_refPos = pkg.ReadVector3();
        m_routedRpc.AddPeer(peer);
    }

    /// <summary>Saves the world: writes its meta file (name, seed, uid) and its db file (the world's time) into its save folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (!m_isServer || m_world == null) return;
        Directory.CreateDirectory(m_world.m_saveFolder);
        File.WriteAllLines(m_world.GetMetaPath(), new[] { m_world.m_name, m_world.m_seedName, m_world.m_uid.ToString() });
        ZPackage pkg = new ZPackage();
        pkg.Write(m_netTime);
        File.WriteAllBytes(m_world.GetDBPath(), pkg.GetArray());
    }

    /// <summary>Reads the saved world's time back from its db file; a new world keeps its starting time.</summary>
    private void LoadWorld()
    {
        if (m_world == null || !File.Exists(m_world.GetDBPath())) return;
        m_netTime = new ZPackage(File.ReadAllBytes(m_world.GetDBPath())).ReadDouble();
    }
}
