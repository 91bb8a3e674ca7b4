/*
 * Stand-in for the game itself (its types in the global namespace), which cannot be had here:
 * the network scene and its objects' ZDOs, the item database, pieces and their placement by the
 * player, the inventory, saplings, pickables with the game's own picking and respawn, flat ground
 * with tilled patches and effects. Written only from what the plug-in and the host example call;
 * the methods that the plug-in patches are kept from inlining so that the patches take.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters that is the same on every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The id of this game's own peer, the owner of what it creates or claims.</summary>
    public const long LocalPeer = 1;
    private double m_netTime;

    private void Awake() => instance = this;

    public double GetTimeSeconds() => m_netTime;

    /// <summary>The host's clock: moves time on, then runs each pickable's respawn update as the game's repeating call does.</summary>
    public void PassTime(double seconds)
    {
        m_netTime += seconds;
        foreach (Pickable pickable in FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            FindMessage(typeof(Pickable), "UpdateRespawn").Invoke(pickable, null);
    }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public long Owner = ZNet.LocalPeer;

    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is long l ? l : defaultValue;
    public override string ToString() => string.Join(", ", m_values.Select(kv => $"{kv.Key}={kv.Value}"));
}

/// <summary>Gives each spawned object its own ZDO when it wakes; a prefab never wakes and has none.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.Owner == ZNet.LocalPeer;
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.Owner = ZNet.LocalPeer; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go) => Object.Destroy(go);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}

/// <summary>Flat ground at one height.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight;

    private void Awake() => instance = this;

    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = m_groundHeight;
        return true;
    }
}

/// <summary>A square of terrain, m_width wide around its position, tilled in round patches.</summary>
public class Heightmap : MonoBehaviour
{
    public float m_width = 64f;
    private readonly List<(Vector3 centre, float radius)> m_tilled = new List<(Vector3, float)>();

    public static Heightmap FindHeightmap(Vector3 point) => FindObjectsByType<Heightmap>(FindObjectsSortMode.None).FirstOrDefault(h =>
        System.Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && System.Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);

    /// <summary>The cultivator's work: tills the ground within the radius.</summary>
    public void Cultivate(Vector3 centre, float radius) => m_tilled.Add((centre, radius));

    public bool IsCultivated(Vector3 point) => m_tilled.Any(t =>
        Vector3.Distance(new Vector3(point.x, 0f, point.z), new Vector3(t.centre.x, 0f, t.centre.z)) <= t.radius);
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null) =>
        m_effectPrefabs.Select(prefab =>
        {
            GameObject effect = Object.Instantiate(prefab, basePos, baseRot);
            if (baseParent != null) effect.transform.SetParent(baseParent);
            return effect;
        }).ToArray();
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 50;
        public Sprite[] m_icons = new Sprite[0];
        public PieceTable m_buildPieces;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public bool m_enabled = true;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_canRotate = true;
    public Requirement[] m_resources = new Requirement[0];
}

/// <summary>A number of slots, each holding a stack of one item up to its stack size.</summary>
public class Inventory
{
    private readonly int m_slots;
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public Inventory(int slots) { m_slots = slots; }

    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = (m_slots - m_items.Count) * item.m_shared.m_maxStackSize;
        room += m_items.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room >= item.m_stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_items.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = System.Math.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
            slot.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = System.Math.Min(left, item.m_shared.m_maxStackSize);
            m_items.Add(slot);
        }
        return true;
    }

    public int CountItems(string name) => m_items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData slot in m_items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = System.Math.Min(amount, slot.m_stack);
            slot.m_stack -= taken;
            amount -= taken;
            if (slot.m_stack == 0) m_items.Remove(slot);
        }
    }
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new Inventory(8);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild }

    public static Player m_localPlayer;
    public long m_playerID = 1001;
    public bool m_noPlacementCost;
    /// <summary>Names of the pieces the player can build: every piece of an item's table whose materials the player holds.</summary>
    public readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private GameObject m_placementGhost;
    private GameObject m_ghostRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
    }

    private void UpdateKnownRecipesList()
    {
        foreach (GameObject item in ObjectDB.instance.m_items)
            foreach (GameObject pieceGO in item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces ?? new List<GameObject>())
                if (pieceGO.GetComponent<Piece>().m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) > 0))
                    m_knownRecipes.Add(pieceGO.name);
    }

    /// <summary>
    /// The host aims the placement ghost of a piece at a point. The ghost is a copy of the piece
    /// kept under an inactive root, so that nothing of it wakes or counts as a live object.
    /// </summary>
    public void AimPlacementGhost(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (m_ghostRoot == null)
        {
            m_ghostRoot = new GameObject("PlacementGhostRoot");
            m_ghostRoot.SetActive(false);
        }
        if (m_placementGhost == null || m_placementGhost.name != piece.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = Instantiate(piece.gameObject, m_ghostRoot.transform);
            m_placementGhost.name = piece.name;
        }
        m_placementGhost.transform.position = position;
        m_placementGhost.transform.rotation = rotation;
    }

    /// <summary>Places the piece at the ghost and pays for it; the game calls it only once the player can pay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        ZNetView nview = placed.GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set("creator", GetPlayerID());
        if (!NoCostCheat()) ConsumeResources(piece.m_resources, 0);
        return true;
    }

    public bool NoCostCheat() => m_noPlacementCost;

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier);
    }

    public long GetPlayerID() => m_playerID;
}

/// <summary>A sapling: it keeps its plant time in its ZDO and grows for m_growTime seconds.</summary>
public class Plant : MonoBehaviour
{
    public float m_growTime = 3000f;
    public float m_growRadius = 0.5f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("plantTime", -1f) == -1f)
            m_nview.GetZDO().Set("plantTime", (float)ZNet.instance.GetTimeSeconds());
    }

    private double TimeSincePlanted() =>
        m_nview != null && m_nview.IsValid() ? ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat("plantTime") : 0.0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Piece piece = GetComponent<Piece>();
        return piece != null ? piece.m_name : name;
    }
}

/// <summary>
/// Something to pick: the game's way drops m_amount items on the ground, hides m_hideWhenPicked
/// and shows it again once m_respawnTimeMinutes have passed.
/// </summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes = 30f;
    public EffectList m_pickEffector = new EffectList();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!m_nview.GetZDO().GetBool("picked"));
    }

    public string GetHoverName() => m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_nview.GetZDO().GetBool("picked") ? "" : GetHoverName() + "\n[E] Pick";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !m_nview.IsValid() || m_nview.GetZDO().GetBool("picked")) return false;
        m_nview.ClaimOwnership();
        if (m_itemPrefab != null)
            for (int i = 0; i < m_amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_nview.GetZDO().Set("pickedTime", (float)ZNet.instance.GetTimeSeconds());
        SetPicked(true);
        m_pickEffector.Create(transform.position, Quaternion.identity);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPicked(bool picked)
    {
        m_nview.GetZDO().Set("picked", picked);
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRespawn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_nview.GetZDO().GetBool("picked")) return;
        if (ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat("pickedTime") > m_respawnTimeMinutes * 60f) SetPicked(false);
    }
}
