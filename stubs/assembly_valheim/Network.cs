// Stand-in for the game's networking: ZDO key/values, ZNetView RPCs, ZNet roles and peers, ZPackage and ZInput,
// only what the plugin and the Jotunn stand-in call, written from their use. One process plays every peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A deterministic hash (FNV-1a), the same on every peer and run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            // This hash differs from the game's own GetStableHashCode, which is not FNV-1a. A hash
            // made here for a string does not match the game's hash for that string.
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    /// <summary>
    /// This stub keeps every type in one dictionary, so a Set of another type under the same hash
    /// replaces the earlier value. A Get of a type other than the stored one returns the default.
    /// The game keeps separate storage for each value type.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    // Stand-in: the peer this process is playing; a run sets it to play another peer.
    public static long s_sessionID = 1L;
    internal static uint s_nextID;

    public static long GetSessionID() => s_sessionID;
}

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> s_views = new List<ZNetView>();
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        // Each view builds its own ZDO here, numbered from a process-wide counter and owned by the
        // peer in play at Awake. In the game, ZDOs are created and kept by ZDOMan.
        m_zdo = new ZDO(new ZDOID(ZDOMan.GetSessionID(), ++ZDOMan.s_nextID), ZDOMan.GetSessionID());
        s_views.Add(this);
    }

    private void OnDestroy() => s_views.Remove(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    // Delivered to the owner's handler: another owner's handler runs with the session switched to that owner.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? 0L, method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        // Here the handler runs at once in this process, and its exceptions reach the caller. In
        // the game, an RPC for another peer goes over the network and runs later on that peer. A
        // method with no registered handler is dropped without notice.
        if (m_zdo == null || !m_functions.TryGetValue(method, out Delegate handler)) return;
        long sender = ZDOMan.s_sessionID;
        var arguments = new object[parameters.Length + 1];
        arguments[0] = sender;
        parameters.CopyTo(arguments, 1);
        if (target != 0L) ZDOMan.s_sessionID = target;
        try
        {
            handler.DynamicInvoke(arguments);
        }
        catch (TargetInvocationException exception)
        {
            ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
        }
        finally
        {
            ZDOMan.s_sessionID = sender;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject FindInstance(ZDOID id)
    {
        foreach (ZNetView view in ZNetView.s_views)
            if (view != null && view.GetZDO() != null && view.GetZDO().m_uid == id) return view.gameObject;
        return null;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public bool m_server;
    public string m_playerName = "";
    // Stand-in: whether the peer has finished connecting.
    public bool m_ready = true;

    public ZNetPeer(long uid, bool server)
    {
        m_uid = uid;
        m_server = server;
    }

    public bool IsReady() => m_ready;
}

// A local game has no ZNet; a run adds one and sets its role.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Stand-in role setup: server (or host) or client, dedicated, and a client's admin right.
    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_isAdmin;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;
    public long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(peer => peer.m_server);
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
}

public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, int> s_pressFrame = new Dictionary<string, int>();

    public static bool GetButton(string name) => s_held.Contains(name);
    // Down for the one frame that follows the press, as Input.GetKeyDown.
    public static bool GetButtonDown(string name) => s_held.Contains(name) && s_pressFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;

    // Stand-in: what a run presses (down) or releases.
    public static void SetButton(string name, bool down)
    {
        if (down && s_held.Add(name)) s_pressFrame[name] = Time.frameCount + 1;
        if (!down) s_held.Remove(name);
    }
}
