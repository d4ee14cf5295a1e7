// Stand-in for the game: ZRoutedRpc, the routed remote calls between the peers of a world. In this
// one process the host is both the server and a client: a call to this process or to Everybody is
// handed to the handlers registered here; a call that a remote peer would receive is logged.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public long m_id;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private readonly bool m_server;
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly Dictionary<int, string> m_names = new Dictionary<int, string>();
    private long m_rpcMsgID = 1L;

    private abstract class RoutedMethodBase
    {
        public abstract void Invoke(long sender, ZPackage parameters);
    }

    /// <summary>Calls a handler with the parameters read back from the package by its types.</summary>
    private sealed class RoutedMethod : RoutedMethodBase
    {
        private readonly Delegate m_action;
        private readonly Type[] m_types;

        public RoutedMethod(Delegate action, params Type[] types)
        {
            m_action = action;
            m_types = types;
        }

        public override void Invoke(long sender, ZPackage parameters)
        {
            object[] args = new object[m_types.Length + 1];
            args[0] = sender;
            for (int i = 0; i < m_types.Length; i++) args[i + 1] = parameters.ReadObject(m_types[i]);
            try
            {
                m_action.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }
    }

    private sealed class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) { m_id = uid; }

    public void AddPeer(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
    }

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        return m_peers.Count > 0 ? m_peers[0].m_uid : 0L;
    }

    public void Register(string name, Action<long> f)
    {
        Add(name, new RoutedMethod(f));
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        Add(name, new RoutedMethod(f, typeof(T)));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        Add(name, new RoutedMethod(f, typeof(T), typeof(U)));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        Add(name, new RoutedMethod(f, typeof(T), typeof(U), typeof(V)));
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        Add(name, new RoutedMethod(f, typeof(T), typeof(U), typeof(V), typeof(B)));
    }

    private void Add(string name, RoutedMethodBase method)
    {
        int hash = name.GetStableHashCode();
        // A name registered a second time keeps its first handler and only logs a warning in this
        // stub, unlike the game, whose Register adds straight into its dictionary and so throws on
        // a duplicate name.
        if (m_functions.ContainsKey(hash))
        {
            Debug.LogWarning("RPC registered more than once: " + name);
            return;
        }
        m_functions.Add(hash, method);
        m_names[hash] = name;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.m_msgID = m_id + m_rpcMsgID++;
        data.m_senderPeerID = m_id;
        data.m_targetPeerID = targetPeerID;
        data.m_targetZDO = targetZDO;
        data.m_methodHash = methodName.GetStableHashCode();
        foreach (object p in parameters) data.m_parameters.WriteObject(p);
        m_names[data.m_methodHash] = methodName;
        Route(data, null);
    }

    /// <summary>A routed call arriving from a connected peer's connection.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new RoutedRPCData();
        data.Deserialize(pkg);
        Route(data, rpc);
    }

    private void Route(RoutedRPCData data, ZRpc from)
    {
        // Remote peers that should receive the call: the target peer, or all peers for Everybody.
        // Only the server forwards; a client sends everything to the server.
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc != null && ReferenceEquals(peer.m_rpc, from)) continue;
            bool wanted = data.m_targetPeerID == Everybody || data.m_targetPeerID == peer.m_uid || (!m_server && data.m_targetPeerID != m_id);
            if (!wanted) continue;
            string name = m_names.TryGetValue(data.m_methodHash, out string n) ? n : data.m_methodHash.ToString();
            string line = "RPC " + name + " to peer " + peer.m_uid + " (" + peer.m_playerName + "), " + data.m_parameters.Size() + " bytes";
            Debug.Log(line);
        }
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
        }
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        // A call aimed at a ZDO is dropped without running anything in this stub, unlike the game,
        // which looks up that ZDO's ZNetView instance (when one exists) and lets the view run its
        // own handler registered under that name.
        if (!data.m_targetZDO.IsNone())
        {
            return;
        }
        if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
        {
            // Each delivery reads its own copy, from the start.
            method.Invoke(data.m_senderPeerID, new ZPackage(data.m_parameters.GetArray()));
        }
    }
}
