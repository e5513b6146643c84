// Stand-in for the game's world objects: drops, harvesting, trees and rocks, building pieces and tames, only what the
// plugin calls, written from its use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    // Each drop is rolled by its chance; a starred creature drops 2^(level-1) times as many.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var dropList = new List<KeyValuePair<GameObject, int>>();
        int levelMultiplier = m_character != null ? (int)Mathf.Pow(2f, Mathf.Max(0, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = drop.m_onePerPlayer ? Mathf.Max(1, Player.GetAllPlayers().Count) : UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && !drop.m_onePerPlayer) amount *= levelMultiplier;
            if (amount > 0) dropList.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return dropList;
    }

    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
            for (int i = 0; i < drop.Value; i++) Instantiate(drop.Key, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;

    /// <summary>
    /// Picking here is immediate and local: no ZNetView, no respawn timer, and the items are
    /// spawned on the spot. In Valheim a pick is sent as a network call through the object's
    /// ZNetView, and a pickable can grow back after its respawn time.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        m_picked = true;
        if (m_itemPrefab != null)
            for (int i = 0; i < m_amount; i++) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        return true;
    }
}

// The honey count is the ZDO int "level"; a run fills the hive with m_nview.GetZDO().Set("level", n).
public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        int honey = m_nview.GetZDO().GetInt("level");
        if (honey <= 0) return false;
        m_nview.GetZDO().Set("level", 0);
        if (m_honeyItem != null)
            for (int i = 0; i < honey; i++) Instantiate(m_honeyItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
        return true;
    }
}

// Trees and logs take the chop part of a hit, rocks the pickaxe part, destructibles all of it.
internal static class StandInHit
{
    public static float Take(Component target, HitData hit, float damage, int minToolTier, float health)
    {
        if (hit.m_toolTier < minToolTier || damage <= 0f) return health;
        health -= damage;
        // At zero health this stub only destroys the object. In Valheim, breaking a tree, log,
        // rock or destructible also spawns what it leaves behind, such as logs, pieces or drops.
        if (health <= 0f) UnityEngine.Object.Destroy(target.gameObject);
        return health;
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;

    public void Damage(HitData hit) => m_health = StandInHit.Take(this, hit, hit.m_damage.m_chop, m_minToolTier, m_health);
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public int m_minToolTier;

    public void Damage(HitData hit) => m_health = StandInHit.Take(this, hit, hit.m_damage.m_chop, m_minToolTier, m_health);
}

public class MineRock : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;

    public void Damage(HitData hit) => m_health = StandInHit.Take(this, hit, hit.m_damage.m_pickaxe, m_minToolTier, m_health);
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 100f;
    public int m_minToolTier;

    /// <summary>
    /// This stub keeps one health value for the whole rock, unlike Valheim's MineRock5, which keeps
    /// health per hit area of the rock.
    /// </summary>
    public void Damage(HitData hit) => m_health = StandInHit.Take(this, hit, hit.m_damage.m_pickaxe, m_minToolTier, m_health);
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public int m_minToolTier;

    public void Damage(HitData hit) => m_health = StandInHit.Take(this, hit, hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe, m_minToolTier, m_health);
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake() => s_allStations.Add(this);
    private void OnDestroy() => s_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in s_allStations)
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    [NonSerialized] public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
    [NonSerialized] public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public int[] m_selectedPiece = new int[(int)Piece.PieceCategory.Max];
    public int[] m_lastSelectedPiece = new int[(int)Piece.PieceCategory.Max];

    // One list per category below Max (more if already grown); a piece of category All goes into every list, a piece
    // whose category has no list is left out.
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        while (m_availablePiecesByCategory.Count < (int)Piece.PieceCategory.Max) m_availablePiecesByCategory.Add(new List<Piece>());
        foreach (List<Piece> list in m_availablePiecesByCategory) list.Clear();
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) continue;
            if (!noPlacementCost && (!knownRecipies.Contains(piece.m_name) || (hideUnavailable && !player.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild)))) continue;
            m_availablePieces.Add(piece);
            if (piece.m_category == Piece.PieceCategory.All)
                foreach (List<Piece> list in m_availablePiecesByCategory) list.Add(piece);
            else if ((int)piece.m_category < m_availablePiecesByCategory.Count) m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
        }
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    // Different factions are enemies; a tame sides with players and other tames.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        bool aTamed = a.IsTamed(), bTamed = b.IsTamed();
        if (aTamed || bTamed) return aTamed != bTamed && !(aTamed ? b : a).IsPlayer();
        return a.GetFaction() != b.GetFaction();
    }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class Tameable : MonoBehaviour
{
    private ZNetView m_nview;
    private MonsterAI m_monsterAI;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview != null) m_nview.Register<ZDOID, bool>("Command", RPC_Command);
    }

    public void Command(Humanoid user, bool message = true)
    {
        if (m_nview != null) m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    // A command toggles: a following tame stays (follows nobody), otherwise the commanding player becomes its target.
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(characterID) : null;
        Player player = found != null ? found.GetComponent<Player>() : null;
        if (player == null) return;
        if (m_monsterAI == null) m_monsterAI = GetComponent<MonsterAI>();
        bool stay = m_monsterAI != null && m_monsterAI.GetFollowTarget() != null;
        if (m_monsterAI != null) m_monsterAI.SetFollowTarget(stay ? null : player.gameObject);
        m_nview.GetZDO().Set(ZDOVars.s_follow, stay ? "" : player.GetPlayerName());
    }
}
