// Stand-in for the game Valheim: records (ZDO) and their network objects, a world kept in one file,
// a host that serves clients joined over loopback TCP, routed RPCs, players, signs, wards and the
// game's console. Only what the plugin and its launcher call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// Imitates the parts of Valheim the plugin uses: records with hashed keys, a world kept in one
/// file, a host and clients that trade changed records and routed calls over loopback TCP, and the
/// prefabs, players, signs, wards and console built on them. The network and save paths are far
/// simpler than the game's, so they show only what the plugin and its launcher need.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>
    /// This is one running hash over every character, whereas the game's GetStableHashCode
    /// interleaves two accumulators over alternate characters, so a name hashes to a different
    /// value here than in the game.
    /// </summary>
    public static int GetStableHashCode(this string text) { unchecked { int hash = 5381; foreach (char c in text) hash = hash * 33 ^ c; return hash; } }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode(), s_dead = "dead".GetStableHashCode(), s_playerID = "playerID".GetStableHashCode();
}

public class ZPackage
{
    static readonly Type[] Tags = { typeof(int), typeof(long), typeof(bool), typeof(string), typeof(float), typeof(uint), typeof(ZDOID), typeof(Vector3) };
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void SetPos(int position) => stream.Position = position;
    public void Write(object value)
    {
        switch (value) {
            case int v: writer.Write(v); break;
            case long v: writer.Write(v); break;
            case bool v: writer.Write(v); break;
            case string v: writer.Write(v); break;
            case float v: writer.Write(v); break;
            case uint v: writer.Write(v); break;
            case ZDOID v: writer.Write(v.UserID); writer.Write(v.ID); break;
            case Vector3 v: writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); break;
            case byte[] v: writer.Write(v.Length); writer.Write(v); break;
            case ZPackage v: Write(v.GetArray()); break;
            default: throw new ArgumentException("Can't write " + value);
        }
    }
    public object Read(Type type) =>
        type == typeof(int) ? reader.ReadInt32() : type == typeof(long) ? reader.ReadInt64() : type == typeof(bool) ? reader.ReadBoolean()
        : type == typeof(string) ? reader.ReadString() : type == typeof(float) ? reader.ReadSingle() : type == typeof(uint) ? reader.ReadUInt32()
        : type == typeof(ZDOID) ? new ZDOID(reader.ReadInt64(), reader.ReadUInt32()) : type == typeof(Vector3) ? new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())
        : type == typeof(ZPackage) ? new ZPackage(reader.ReadBytes(reader.ReadInt32())) : (object)reader.ReadBytes(reader.ReadInt32());
    public int ReadInt() => (int)Read(typeof(int));
    public long ReadLong() => (long)Read(typeof(long));
    public string ReadString() => (string)Read(typeof(string));
    internal void WriteTagged(object value) { Write(Array.IndexOf(Tags, value.GetType())); Write(value); }
    internal object ReadTagged() => Read(Tags[ReadInt()]);
}

/// <summary>One network record: a prefab, an owner, a position and values by name hash.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal long m_owner;
    internal Vector3 m_position;
    /// <summary>Raised by every change, so that changed records are sent.</summary>
    internal uint m_dataRevision;
    readonly Dictionary<int, object> values = new Dictionary<int, object>();

    void Changed() => m_dataRevision++;
    internal void Init() { values.Clear(); m_prefab = 0; m_owner = 0; m_position = Vector3.zero; m_dataRevision = 0; }
    public void Reset() { Init(); m_uid = ZDOID.None; }
    public bool IsValid() => m_uid != ZDOID.None;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) { m_owner = owner; Changed(); }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { m_position = position; Changed(); }
    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, object value) { values[hash] = value; Changed(); }
    T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object value) && value is T typed ? typed : fallback;
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public void Serialize(ZPackage package)
    {
        package.Write(m_prefab);
        package.Write(values.Count);
        foreach (KeyValuePair<int, object> pair in values) { package.Write(pair.Key); package.WriteTagged(pair.Value); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage package)
    {
        m_prefab = package.ReadInt();
        values.Clear();
        for (int count = package.ReadInt(); count > 0; count--) values[package.ReadInt()] = package.ReadTagged();
    }
    internal ZPackage Pack() { var package = new ZPackage(); package.Write(m_uid); package.Write(m_owner); package.Write(m_position); package.Write(m_dataRevision); var data = new ZPackage(); Serialize(data); package.Write(data); return package; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    uint m_nextUid = 1;
    public ZDOMan() { instance = this; }
    internal ICollection<ZDO> All => m_objectsByID.Values;
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++), m_position = position, m_prefab = prefab, m_owner = ZNet.GetUID() };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    /// <summary>Takes a packed record that is newer than the copy here, through ZDO.Deserialize.</summary>
    internal void Apply(ZPackage record, ZNetPeer from)
    {
        var id = (ZDOID)record.Read(typeof(ZDOID));
        long owner = record.ReadLong();
        var position = (Vector3)record.Read(typeof(Vector3));
        var revision = (uint)record.Read(typeof(uint));
        ZDO zdo = GetZDO(id);
        if (zdo != null && revision <= zdo.m_dataRevision) return;
        if (zdo == null) m_objectsByID[id] = zdo = new ZDO { m_uid = id };
        if (from != null) from.m_sent[id] = revision;
        zdo.m_owner = owner;
        zdo.m_position = position;
        zdo.m_dataRevision = revision;
        zdo.Deserialize((ZPackage)record.Read(typeof(ZPackage)));
    }
    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        var message = new ZPackage(); message.Write(ZNet.Destroyed); message.Write(zdo.m_uid);
        ZNet.instance.SendToPeers(message);
        zdo.Reset();
    }
    /// <summary>Sends the record again to every peer.</summary>
    public void ForceSendZDO(ZDOID id) { foreach (ZNetPeer peer in ZNet.instance.m_peers) peer.m_sent.Remove(id); }
    /// <summary>Takes the records as they are for the save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal List<ZDO> PrepareSave() => m_objectsByID.Values.ToList();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T1, T2, T3, T4, T5>(string name, Action<long, T1, T2, T3, T4, T5> f) => m_functions[name.GetStableHashCode()] = f;
    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        var data = new ZPackage();
        foreach (object parameter in parameters) data.Write(parameter);
        Route(ZNet.GetUID(), target, method.GetStableHashCode(), data);
    }
    /// <summary>A call to this peer is handled here, a client sends the rest to the host, and the host on to its target.</summary>
    internal void Route(long sender, long target, int method, ZPackage data)
    {
        // A target of 0 is routed like any other peer id and matches no one, because NewID always
        // sets the lowest bit; the game's ZRoutedRpc treats target 0 (ZRoutedRpc.Everybody) as a
        // broadcast to all peers.
        if (target == ZNet.GetUID()) {
            if (!m_functions.TryGetValue(method, out Delegate f)) return;
            data.SetPos(0);
            Type[] types = f.GetType().GetGenericArguments();
            var arguments = new object[types.Length];
            arguments[0] = sender;
            for (int i = 1; i < types.Length; i++) arguments[i] = data.Read(types[i]);
            f.DynamicInvoke(arguments);
            return;
        }
        ZNetPeer peer = ZNet.instance.IsServer() ? ZNet.instance.GetPeer(target) : ZNet.instance.GetServerPeer();
        var message = new ZPackage(); message.Write(ZNet.Routed); message.Write(sender); message.Write(target); message.Write(method); message.Write(data);
        peer?.Send(message);
    }
}

/// <summary>One connection. Its thread reads whole messages, which the game handles in ZNet.Update.</summary>
public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    internal readonly Dictionary<ZDOID, uint> m_sent = new Dictionary<ZDOID, uint>();
    internal readonly ConcurrentQueue<ZPackage> m_inbox = new ConcurrentQueue<ZPackage>();
    internal volatile bool m_closed;
    readonly TcpClient m_socket;
    internal ZNetPeer(TcpClient socket)
    {
        m_socket = socket;
        new Thread(() => {
            try { var reader = new BinaryReader(socket.GetStream()); for (;;) m_inbox.Enqueue(new ZPackage(reader.ReadBytes(reader.ReadInt32()))); }
            catch (Exception) { m_closed = true; }
        }) { IsBackground = true }.Start();
    }
    internal void Send(ZPackage message)
    {
        byte[] data = message.GetArray();
        try { lock (m_socket) { Stream stream = m_socket.GetStream(); stream.Write(BitConverter.GetBytes(data.Length), 0, 4); stream.Write(data, 0, data.Length); } }
        catch (Exception) { m_closed = true; }
    }
    internal void Close() { m_closed = true; m_socket.Close(); }
}

/// <summary>
/// The session: a host loads its world and listens on 127.0.0.1 at m_port; a client (m_connect set)
/// joins one. Records changed since they were last sent go to every peer each frame: the host sends
/// any, a client those it owns.
/// </summary>
public class ZNet : MonoBehaviour
{
    internal const int Info = 0, Routed = 1, Record = 2, Destroyed = 3, Character = 4;
    public static ZNet instance;
    public static string m_world;
    public static int m_port = 2456;
    public static string m_connect;
    public static bool m_dedicated;
    static readonly long s_uid = NewID(), s_playerID = NewID();
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly List<ZNetPeer> m_joining = new List<ZNetPeer>();
    ZNetPeer m_serverPeer;
    TcpListener m_listener;

    static long NewID() => BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue | 1;
    public static long GetUID() => s_uid;
    public bool IsServer() => m_connect == null;
    public ZNetPeer GetPeer(long uid) => m_peers.LastOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_serverPeer;

    void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
        if (IsServer()) {
            ServerLoadWorld();
            OpenServer();
            if (!m_dedicated) SpawnPlayer();
            return;
        }
        string[] address = m_connect.Split(':');
        var peer = new ZNetPeer(new TcpClient(address[0], int.Parse(address[1])));
        m_joining.Add(peer);
        peer.Send(PeerInfo());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ServerLoadWorld()
    {
        if (!File.Exists(m_world)) return;
        var world = new ZPackage(File.ReadAllBytes(m_world));
        for (int count = world.ReadInt(); count > 0; count--) ZDOMan.instance.Apply((ZPackage)world.Read(typeof(ZPackage)), null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OpenServer()
    {
        m_listener = new TcpListener(IPAddress.Loopback, m_port);
        m_listener.Start();
        Debug.Log("Server listening on 127.0.0.1:" + m_port);
    }

    /// <summary>Writes every record to the world file and raises the save number.</summary>
    public void SaveWorld(bool sync)
    {
        List<ZDO> records = ZDOMan.instance.PrepareSave();
        var world = new ZPackage();
        world.Write(records.Count);
        foreach (ZDO zdo in records) world.Write(zdo.Pack());
        string temporary = m_world + ".new";
        File.WriteAllBytes(temporary, world.GetArray());
        if (File.Exists(m_world)) File.Delete(m_world);
        File.Move(temporary, m_world);
        SaveSystem.s_saveNumber++;
    }

    ZPackage PeerInfo() { var info = new ZPackage(); info.Write(Info); info.Write(GetUID()); return info; }

    /// <summary>The other side's info: a host answers with its own and sends its records, a client spawns its player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZNetPeer peer, ZPackage info)
    {
        peer.m_uid = info.ReadLong();
        m_peers.Add(peer);
        Debug.Log(IsServer() ? "Peer " + peer.m_uid + " joined" : "Joined the host as " + GetUID());
        if (IsServer()) { peer.Send(PeerInfo()); return; }
        m_serverPeer = peer;
        SpawnPlayer();
    }

    void SpawnPlayer()
    {
        Player.m_localPlayer = Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        ZDO zdo = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, s_playerID);
        var message = new ZPackage(); message.Write(Character); message.Write(zdo.m_uid);
        m_serverPeer?.Send(message);
    }

    internal void SendToPeers(ZPackage message) { foreach (ZNetPeer peer in m_peers) peer.Send(message); }

    void Update()
    {
        while (m_listener != null && m_listener.Pending()) m_joining.Add(new ZNetPeer(m_listener.AcceptTcpClient()));
        foreach (ZNetPeer peer in m_joining.Concat(m_peers).ToList())
            while (!peer.m_closed && peer.m_inbox.TryDequeue(out ZPackage message)) Receive(peer, message);
        foreach (ZNetPeer peer in m_joining.Concat(m_peers).Where(peer => peer.m_closed).ToList()) { m_joining.Remove(peer); m_peers.Remove(peer); }
        foreach (ZNetPeer peer in m_peers)
            foreach (ZDO zdo in ZDOMan.instance.All)
                if ((IsServer() || zdo.m_owner == GetUID()) && (!peer.m_sent.TryGetValue(zdo.m_uid, out uint sent) || sent != zdo.m_dataRevision)) {
                    peer.m_sent[zdo.m_uid] = zdo.m_dataRevision;
                    var message = new ZPackage(); message.Write(Record); message.Write(zdo.Pack());
                    peer.Send(message);
                }
    }

    void Receive(ZNetPeer peer, ZPackage message)
    {
        switch (message.ReadInt()) {
            case Info:
                m_joining.Remove(peer);
                RPC_PeerInfo(peer, message);
                // A peer that RPC_PeerInfo did not take is dropped.
                if (!m_peers.Contains(peer)) peer.Close();
                break;
            case Routed:
                long sender = message.ReadLong(), target = message.ReadLong();
                int method = message.ReadInt();
                // The host knows who sent it by the connection.
                ZRoutedRpc.instance.Route(IsServer() ? peer.m_uid : sender, target, method, (ZPackage)message.Read(typeof(ZPackage)));
                break;
            case Record:
                ZDOMan.instance.Apply((ZPackage)message.Read(typeof(ZPackage)), peer);
                break;
            case Destroyed:
                ZDO gone = ZDOMan.instance.GetZDO((ZDOID)message.Read(typeof(ZDOID)));
                if (gone != null) ZDOMan.instance.DestroyZDO(gone);
                break;
            case Character:
                peer.m_characterID = (ZDOID)message.Read(typeof(ZDOID));
                break;
        }
    }

    void OnDestroy() { m_listener?.Stop(); foreach (ZNetPeer peer in m_joining.Concat(m_peers)) peer.Close(); }
}

/// <summary>Ties an object to its record: one loaded or received through ZNetScene, else a new one.</summary>
public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    ZDO m_zdo;
    void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_initZDO = null;
        if (m_zdo != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    string GetPrefabName() => gameObject.name;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this) ZNetScene.instance.m_instances.Remove(m_zdo); }
}

/// <summary>The vanilla prefabs, and an object for each record that has none.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        var prefabs = new GameObject("_Prefabs");
        prefabs.SetActive(false);
        GameObject Prefab(string name, params Type[] types)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabs.transform);
            foreach (Type type in types) prefab.AddComponent(type);
            m_namedPrefabs[name.GetStableHashCode()] = prefab;
            return prefab;
        }
        // Only these three prefabs exist here (Wood, sign and Player), whereas the game's
        // ZNetScene registers every prefab it ships, so GetPrefab returns null for any other name.
        GameObject wood = Prefab("Wood", typeof(ItemDrop));
        GameObject sign = Prefab("sign", typeof(ZNetView), typeof(Piece), typeof(Sign), typeof(Collider));
        sign.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1 } };
        var face = new GameObject("Face");
        face.transform.SetParent(sign.transform);
        face.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "SignFace" };
        Prefab("Player", typeof(ZNetView), typeof(Player));
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    /// <summary>Removes the object and its record.</summary>
    public void Destroy(GameObject target)
    {
        ZNetView view = target.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(target);
    }

    void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.All.ToList())
            if (!m_instances.ContainsKey(zdo) && m_namedPrefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab)) {
                ZNetView.m_initZDO = zdo;
                Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            }
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
            if (!pair.Key.IsValid()) { m_instances.Remove(pair.Key); UnityEngine.Object.Destroy(pair.Value.gameObject); }
    }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public bool IsDead() => m_nview.GetZDO().GetBool(ZDOVars.s_dead);
}
public class Humanoid : Character { }

/// <summary>A player; its record holds its player id, its dead flag and its position.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_nview.GetZDO().GetLong(ZDOVars.s_playerID);
    void Awake() { m_nview = GetComponent<ZNetView>(); s_players.Add(this); }
    void Update() { ZDO zdo = m_nview.GetZDO(); if (zdo.GetOwner() == ZNet.GetUID() && zdo.GetPosition() != transform.position) zdo.SetPosition(transform.position); }
    void OnDestroy() => s_players.Remove(this);
}

public class ItemDrop : MonoBehaviour { public class ItemData { } }

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount; }
    public Requirement[] m_resources = new Requirement[0];
    public string m_name;
    public long m_creator;
    public long GetCreator() => m_creator;
}

/// <summary>A ward: inside its radius, while enabled, only its creator and the players it permits may build.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    void Awake() => m_allAreas.Add(this);
    void OnDestroy() => m_allAreas.Remove(this);
    bool IsEnabled() => m_enabled;
    bool IsInside(Vector3 point, float radius) => Vector3.Distance(transform.position, point) < m_radius + radius;
    bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    /// <summary>Whether the local player may build here: no enabled ward covers the point, or one lets the player in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored here; in the game a denied check with
        // flash set makes the covering ward flash.
        long id = Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetPlayerID();
        List<PrivateArea> covering = m_allAreas.Where(area => area.IsEnabled() && area.IsInside(point, radius)).ToList();
        return covering.Count == 0 || covering.Any(area => area.GetComponent<Piece>()?.GetCreator() == id || area.IsPermitted(id));
    }
}

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

/// <summary>A vanilla sign showing the text of its record.</summary>
public class Sign : MonoBehaviour, Hoverable, Interactable
{
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    string Text => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text) : "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("\"" + Text + "\"\n[<color=yellow><b>$KEY_Use</b></color>] Write");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => "Sign";
    /// <summary>Vanilla opens a text input here; the stand-in has no text input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    /// <summary>
    /// Only the $KEY_Use token is replaced, with a fixed "E"; the game's Localization translates
    /// every $ token and reads key names from the player's bindings, so other tokens pass through
    /// unchanged here.
    /// </summary>
    public string Localize(string text) => text.Replace("$KEY_Use", "E");
}

public static class SaveSystem
{
    internal static uint s_saveNumber;
    public static uint GetSaveNumber() => s_saveNumber;
}

public class GuiScaler : MonoBehaviour { }

/// <summary>The game's console: each line is a command name and its arguments.</summary>
public static class Terminal
{
    public static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();
    public static void Print(string text) => Console.WriteLine(text);
    public static void TryRunCommand(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0], out Action<string[]> run)) run(words.Skip(1).ToArray());
        else Print("Unknown command " + words[0]);
    }
}
