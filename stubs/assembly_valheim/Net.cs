// Stand-in for the game's network and world-state classes (ZDO, ZNetView, ZNet, routed calls,
// scene, zones, game and profile). Not the real game: plain in-process objects with only what
// the plug-in and its host need. No server is rebuilt; a routed call reaches the handlers
// registered in this process when ZNet's next frame runs.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A stable hash (FNV-1a), the same for a name in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId = 1;
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public ZDO(long owner)
    {
        m_uid = new ZDOID(owner, s_nextId++);
        m_owner = owner;
    }

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, string value) => m_strings[name.GetStableHashCode()] = value;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, int value) => m_ints[name.GetStableHashCode()] = value;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZNet.GetUID();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>
    /// Every view makes its own new ZDO owned by the local player, unlike the game, where the ZDO
    /// comes from the world's ZDO manager and can belong to another peer.
    /// </summary>
    private void Awake()
    {
        m_zdo = new ZDO(ZNet.GetUID());
    }

    private void OnDestroy()
    {
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID());
    }
}

public class ZNetPeer
{
    public long m_uid;

    public ZNetPeer(long uid)
    {
        m_uid = uid;
    }
}

/// <summary>A package of values written and read in order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>Routed calls between registered handlers, carried within this process.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    private readonly Queue<KeyValuePair<string, object[]>> m_queue = new Queue<KeyValuePair<string, object[]>>();

    /// <summary>
    /// Only the first argument reaches the handler; the game also registers handlers taking several
    /// typed arguments.
    /// </summary>
    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    /// <summary>
    /// targetPeerID is ignored and every call goes to the handlers in this process, unlike the
    /// game, which sends it to the given peer or to everybody.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        object[] copy = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            copy[i] = parameters[i] is ZPackage package ? new ZPackage(package.GetArray()) : parameters[i];
        m_queue.Enqueue(new KeyValuePair<string, object[]>(methodName, copy));
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    /// <summary>Hands every queued call to its registered handler.</summary>
    public void Deliver()
    {
        while (m_queue.Count > 0)
        {
            KeyValuePair<string, object[]> call = m_queue.Dequeue();
            if (m_functions.TryGetValue(call.Key, out Action<long, object[]> handler))
                handler(ZNet.GetUID(), call.Value);
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool m_isServer = true;
    private static readonly long s_uid = new System.Random().Next(1, int.MaxValue);
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public static long GetUID() => s_uid;

    public static void SetServer(bool server)
    {
        m_isServer = server;
    }

    public bool IsServer() => m_isServer;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void Update()
    {
        ZRoutedRpc.instance?.Deliver();
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    public void Shutdown()
    {
        m_peers.Clear();
        ZRoutedRpc.instance = null;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
}

public enum PlayerStatType
{
    ToolBuild,
    BuildToolCraft
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID)
    {
        m_playerID = playerID;
    }

    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile(new System.Random().Next(1, int.MaxValue));
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float value);
        m_playerStats[stat] = value + amount;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
