// Stands in for the game's networked scene: ZNetView (an object's link to its ZDO), ZNetScene (the prefab registry
// that creates and removes objects as their ZDOs come and go), build pieces and Utils.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene just before it creates an object for a ZDO received from the network.</summary>
    internal static ZDO s_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null || ZNetScene.instance == null) return;
        ZNetScene.instance.RemoveInstance(m_zdo);
        if (IsOwner()) ZDOMan.instance.DestroyZDO(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && ZDOMan.instance != null && m_zdo.GetOwner() == ZDOMan.instance.GetSessionID();
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);

    public IEnumerable<ZNetView> GetInstances() => m_instances.Values.Where(view => view != null);

    /// <summary>A client shows the objects that others own while their ZDOs exist (the server shows none).</summary>
    private void Update()
    {
        // Every ZDO owned by others gets an object whatever its distance, unlike the game, which
        // creates objects only for ZDOs in the areas around the local player.
        if (ZNet.instance == null || ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs().ToList())
        {
            if (m_instances.ContainsKey(zdo.m_uid) || zdo.GetOwner() == ZDOMan.instance.GetSessionID()) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            ZNetView.s_initZDO = null;
        }
        foreach (KeyValuePair<ZDOID, ZNetView> pair in m_instances.ToList())
        {
            if (ZDOMan.instance.GetZDO(pair.Key) != null) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value != null) Destroy(pair.Value.gameObject);
        }
    }
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public partial class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        Building = 2,
        Furniture = 3
    }

    [System.Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public partial class WearNTear : MonoBehaviour
{
}

public partial class Sign : MonoBehaviour
{
}

public static partial class Utils
{
    /// <summary>A copy is named after its prefab plus a suffix such as "(Clone)"; this gives the prefab's name back.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut < 0 ? name : name.Substring(0, cut);
    }
}
