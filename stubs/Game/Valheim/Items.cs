// Stand-in for Valheim's items, inventory, object database, pieces and world objects (not the game's code).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Small versions of the game's item, inventory, object-database and building types, used by the
/// console commands. ObjectDB.Awake sets the static instance and indexes its items by name.
/// ItemDrop.Awake and Inventory.AddItem both use the prefab found there when it exists. Inventory
/// is a fixed 8 by 4 grid, and AddItem adds either the whole amount or nothing.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public float m_food, m_foodStamina;
            public int m_maxStackSize = 50;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public int m_stack = 1;
    }

    // Glue: the live item drops.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
    }

    private void OnDestroy() { s_instances.Remove(this); }
}

public class Inventory
{
    public const int Width = 8, Height = 4;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    private static string NameOf(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : "";

    private bool SlotFree(int x, int y) => !m_items.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Stacks onto items of the same drop prefab first, then fills free slots row by row; adds nothing unless all fits.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) return false;
        string name = Utils.GetPrefabName(prefab);
        GameObject dbPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (dbPrefab) prefab = dbPrefab;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);

        int room = 0;
        foreach (var i in m_items)
            if (NameOf(i) == name) room += Mathf.Max(0, max - i.m_stack);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (SlotFree(x, y)) room += max;
        if (room < amount) return false;

        foreach (var i in m_items)
        {
            if (amount == 0) break;
            if (NameOf(i) != name || i.m_stack >= max) continue;
            int n = Mathf.Min(amount, max - i.m_stack);
            i.m_stack += n;
            amount -= n;
        }
        for (int y = 0; y < Height && amount > 0; y++)
            for (int x = 0; x < Width && amount > 0; x++)
            {
                if (!SlotFree(x, y)) continue;
                int n = Mathf.Min(amount, max);
                m_items.Add(new ItemDrop.ItemData { m_shared = drop.m_itemData.m_shared, m_dropPrefab = prefab, m_gridPos = new Vector2i(x, y), m_stack = n });
                amount -= n;
            }
        return true;
    }

    // Glue: by item prefab name.
    public bool AddItem(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        return prefab && AddItem(prefab, amount);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_items.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_items.Remove(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    // Glue: count and removal by item prefab name.
    public int CountItems(string prefabName)
    {
        int n = 0;
        foreach (var i in m_items)
            if (NameOf(i) == prefabName) n += i.m_stack;
        return n;
    }

    public bool RemoveItem(string prefabName, int amount)
    {
        if (CountItems(prefabName) < amount) return false;
        foreach (var i in m_items.ToArray())
        {
            if (amount <= 0) break;
            if (NameOf(i) != prefabName) continue;
            int n = Mathf.Min(amount, i.m_stack);
            RemoveItem(i, n);
            amount -= n;
        }
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_terrainOps = new List<TerrainOp>(other.m_terrainOps);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (GameObject go in m_items)
        {
            if (!go) continue;
            m_itemByName[go.name] = go;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop) drop.m_itemData.m_dropPrefab = go;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        if (name == null) return null;
        if (m_itemByName.TryGetValue(name, out GameObject go) && go) return go;
        return m_items.Find(i => i && i.name == name);
    }
}

public class Piece : MonoBehaviour
{
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private static readonly int s_creator = "creator".GetStableHashCode();

    public string m_name = "", m_description = "", m_category = "Misc";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public Sprite m_icon;
    public bool m_groundOnly, m_noInWater;

    private ZDO Zdo()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview && nview.IsValid() ? nview.GetZDO() : null;
    }

    public long GetCreator() { ZDO zdo = Zdo(); return zdo != null ? zdo.GetLong(s_creator, 0L) : 0L; }
    public void SetCreator(long id) { Zdo()?.Set(s_creator, id); }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

[System.Serializable]
public class EffectList { }

public class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear, m_noSupportWear;
    public GameObject[] m_fragmentRoots;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList();
}

public class Aoe : MonoBehaviour { }

// The markable world objects: their wake-up methods exist to be patched.
public class TreeBase : MonoBehaviour { private void Awake() { } }
/// <summary>
/// These wake-up methods are empty here, unlike the game's, where they fetch the object's network
/// view and register its damage handling.
/// </summary>
public class MineRock : MonoBehaviour { private void Start() { } }
public class MineRock5 : MonoBehaviour { private void Awake() { } }

[System.Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    private void Awake() { }
}
