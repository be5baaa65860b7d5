// Stand-in for Valheim's world (assembly_valheim): the networked objects (ZDOs), a short prefab table with one
// prefab of each kind, and the server's ZDO send to each peer within a byte budget per call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Objects live in ZDOMan's dictionary keyed by ZDOID, and SendZDOs moves them to a peer. It writes
/// each object whose ID it can add to the peer's sent set, then calls the peer's ZDOData RPC with
/// the count and the packed objects. RPC_ZDOData reads that many objects back and stores them by
/// ID. ZDO.Read must take fields in the same order that ZDO.Write puts them. The size check runs
/// before each write, so a batch can pass its room by up to one object.
/// </summary>
public readonly record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private byte[] m_data = new byte[24]; // position and rotation in the game

    public ZDO(ZDOID uid, int prefab, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
    }

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool v) ? v : defaultValue;
    public void Set(int hash, bool value) => m_bools[hash] = value;

    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid.UserID);
        pkg.Write((int)m_uid.ID);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(GetBool(ZDOVars.s_tamed));
        pkg.Write(m_data);
    }

    internal static ZDO Read(ZPackage pkg)
    {
        var zdo = new ZDO(new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt()), pkg.ReadInt(), pkg.ReadLong());
        zdo.Set(ZDOVars.s_tamed, pkg.ReadBool());
        zdo.m_data = pkg.ReadByteArray();
        return zdo;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1;

    public static long GetSessionID() => ZNet.instance.GetUID();

    public ZDO CreateNewZDO(int prefab, long owner)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), m_nextId++), prefab, owner);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    /// <summary>Sends the peer the objects it has not been sent yet, as much as fits in the room that the
    /// peer's send queue leaves under the budget of 10240 bytes per call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZNetPeer peer, bool flush)
    {
        int queued = ((ZSocket)peer.m_socket).m_queued;
        if (!flush && queued > 10240) return false;
        int room = 10240 - queued;
        var objects = new ZPackage();
        int count = 0;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (objects.Size() >= room) break;
            if (!peer.m_sentZDOs.Add(zdo.m_uid)) continue;
            zdo.Write(objects);
            count++;
        }
        if (count == 0) return false;
        var pkg = new ZPackage();
        pkg.Write(count);
        pkg.Write(objects);
        peer.m_rpc.Invoke("ZDOData", pkg);
        return true;
    }

    internal void RPC_ZDOData(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        ZPackage objects = pkg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDO.Read(objects);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
}

public class Piece : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Trader : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class Ragdoll : MonoBehaviour { }
public class TimedDestruction : MonoBehaviour { }
public class Projectile : MonoBehaviour { }

/// <summary>The prefab table: prefabs by the stable hash of their name. Nothing is instantiated on a server
/// without graphics, so m_instances stays empty there.</summary>
public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public ZNetScene()
    {
        Add("Wood").AddComponent<ItemDrop>();
        Add("Greyling").AddComponent<Character>().m_faction = Character.Faction.ForestMonsters;
        Add("Deer").AddComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
        Character boss = Add("Eikthyr").AddComponent<Character>();
        boss.m_faction = Character.Faction.Boss;
        boss.m_boss = true;
        Add("wood_wall").AddComponent<Piece>();
        GameObject chest = Add("piece_chest_wood");
        chest.AddComponent<Piece>();
        chest.AddComponent<Container>();
        Add("Player_tombstone").AddComponent<TombStone>();
        Add("Greyling_ragdoll").AddComponent<Ragdoll>();
        GameObject sparks = Add("vfx_HitSparks");
        sparks.GetComponent<ZNetView>().m_persistent = false;
        sparks.AddComponent<TimedDestruction>();
        GameObject arrow = Add("bow_projectile");
        arrow.GetComponent<ZNetView>().m_persistent = false;
        arrow.AddComponent<TimedDestruction>();
        arrow.AddComponent<Projectile>();
    }

    private GameObject Add(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false); // a prefab, not an object in the scene
        go.AddComponent<ZNetView>();
        m_namedPrefabs[name.GetStableHashCode()] = go;
        return go;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject GetPrefab(string name)
    {
        GameObject go = GetPrefab(name.GetStableHashCode());
        if (go == null) Debug.LogError("Missing prefab " + name);
        return go;
    }
}
