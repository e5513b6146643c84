// Stand-in for the game's characters: health, damage down to death, stats, motion and saving, only what the plugin
// calls, written from its use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        // Tool damage (chop, pickaxe) is not counted, as in the game.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    private Character m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        GameObject found = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return found != null ? found.GetComponent<Character>() : null;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public void SetBool(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    private GameObject m_rightItemInstance;
}

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();

    protected Character m_character;
    private readonly HashSet<int> m_statusEffects = new HashSet<int>();

    public SEMan(Character character) => m_character = character;

    public void AddStatusEffect(int nameHash) => m_statusEffects.Add(nameHash);
    public bool RemoveStatusEffect(int nameHash) => m_statusEffects.Remove(nameHash);
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Contains(nameHash);

    // The game's status effects scale the regens here; the stand-in has none that do.
    public void ModifyHealthRegen(ref float regenMultiplier) { }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }
    public void ModifyEitrRegen(ref float eitrMultiplier) { }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public float m_turnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public bool m_flying;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public GameObject m_visual;
    public Action m_onDeath;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    protected int m_level = 1;
    private bool m_groundContact;
    private float m_maxAirAltitude = float.MinValue;

    // Stand-in states, false unless a run sets them.
    public bool m_debugFly, m_inCutscene, m_teleporting, m_swimming, m_sleeping, m_attached, m_encumbered, m_inAttack, m_blocking, m_inDodge;

    // The game's prefabs carry these; the stand-in adds what a bare object lacks.
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        if (m_visual == null)
        {
            m_visual = new GameObject("Visual");
            m_visual.transform.SetParent(transform, false);
        }
        m_seman = new SEMan(this);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
    public void SetLevel(int level) { m_level = level; m_nview.GetZDO().Set(ZDOVars.s_level, level); }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public virtual void Message(MessageHud.MessageType type, string msg) { }

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public bool IsDead() => m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    public bool IsOnGround() => m_groundContact;
    public bool IsFlying() => m_flying;
    public bool IsDebugFlying() => m_debugFly;
    public bool InCutscene() => m_inCutscene;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSwimming() => m_swimming;
    public bool IsSleeping() => m_sleeping;
    public bool IsAttached() => m_attached;
    public bool IsEncumbered() => m_encumbered;
    public bool InAttack() => m_inAttack;
    public bool IsBlocking() => m_blocking;
    public bool InDodge() => m_inDodge;

    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        // The game's damage handler also applies the character's resistances, blocking and hit
        // effects before health drops, but this stub passes the hit's plain total straight to
        // ApplyDamage.
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f) return;
        if (IsPlayer()) DamageArmorDurability(hit);
        ApplyDamage(hit, true, true);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // In this stub, mod, showDamageText and triggerEffects are ignored. In the game they
        // choose the damage number shown and the hit effects played.
        if (!m_nview.IsOwner() || IsDead()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    // Wears the chest armor by the hit's damage.
    public void DamageArmorDurability(HitData hit)
    {
        ItemDrop.ItemData armor = (this as Humanoid)?.m_chestItem;
        if (armor != null) armor.m_durability = Mathf.Max(0f, armor.m_durability - hit.GetTotalDamage());
    }

    public virtual void OnDeath()
    {
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        Destroy(gameObject);
    }

    protected virtual void FixedUpdate()
    {
        if (!m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateGroundTilt(dt);
        UpdateMotion(dt);
        UpdateRotation(m_turnSpeed, dt);
    }

    public void UpdateGroundTilt(float dt)
    {
        // This stub only sets the visual upright. The game tilts the visual of characters that use
        // ground tilt to match the slope below them.
        if (m_visual != null) m_visual.transform.localRotation = Quaternion.identity;
    }

    // The ground is the plane y = 0. Flight moves toward m_moveDir at the fly speed; otherwise gravity pulls, and a
    // player's landing after a fall of more than 4 m takes fall damage.
    public void UpdateMotion(float dt)
    {
        Vector3 velocity = m_body.linearVelocity;
        if (m_flying) velocity = Vector3.Lerp(velocity, m_moveDir * m_flySlowSpeed, dt * 5f);
        else if (!m_groundContact) velocity.y -= 9.81f * dt;
        Vector3 position = transform.position + velocity * dt;
        bool wasInAir = !m_groundContact;
        m_groundContact = position.y <= 0f;
        if (m_groundContact)
        {
            position.y = 0f;
            velocity.y = Mathf.Max(0f, velocity.y);
        }
        transform.position = position;
        m_body.linearVelocity = velocity;
        if (m_flying || !m_groundContact)
        {
            m_maxAirAltitude = m_flying ? position.y : Mathf.Max(m_maxAirAltitude, position.y);
            return;
        }
        float fall = m_maxAirAltitude - position.y;
        m_maxAirAltitude = position.y;
        if (wasInAir && IsPlayer() && fall > 4f)
        {
            var hit = new HitData { m_point = position, m_dir = Vector3.down, m_hitType = HitData.HitType.Fall };
            hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            Damage(hit);
        }
    }

    // Turns toward the look direction; returns the angle still to turn.
    public float UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 direction = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
        if (direction.sqrMagnitude < 0.0001f) return 0f;
        float current = transform.eulerAngles.y;
        float delta = Mathf.DeltaAngle(current, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
        float step = Mathf.Clamp(delta, -turnSpeed * dt, turnSpeed * dt);
        transform.rotation = Quaternion.Euler(0f, current + step, 0f);
        return Mathf.Abs(delta - step);
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        // This stub always appends the item and returns true, with no stacking and no slot limit.
        // The game's inventory merges stacks and returns false when it has no room.
        m_inventory.Add(item);
        return true;
    }

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_chestItem;

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID;
    public static Player m_localPlayer;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_healthRegen = 1f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // Stand-in: the last message shown to this player.
    public string m_lastMessage;
    private float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_staminaRegenTimer;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        m_health = m_baseHP;
        base.Awake();
        m_stamina = m_maxStamina = m_baseStamina;
        // Here IDs count up from 1 within the process, and each name is built from its ID. In the
        // game, both the ID and the name come from the player's profile.
        long id = ++s_nextPlayerID;
        SetPlayerID(id, "Player" + id);
        s_players.Add(this);
    }

    private void Start() => UpdateFood(0f, true);

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (!m_nview.IsOwner()) return;
        UpdateFood(Time.deltaTime, false);
        UpdateStats(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview.GetZDO().GetLong(ZDOVars.s_playerID);
    public string GetPlayerName() => m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...");

    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public override void OnDeath()
    {
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_onDeath?.Invoke();
    }

    // The game recomputes the maxima from the food eaten; the stand-in has only the base values.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        SetMaxHealth(m_baseHP);
        SetMaxStamina(m_baseStamina, true);
        SetMaxEitr(0f, true);
    }

    public void UpdateStats(float dt)
    {
        if (IsDead()) return;
        float regenMultiplier = 1f, staminaMultiplier = 1f, eitrMultiplier = 1f;
        m_seman.ModifyHealthRegen(ref regenMultiplier);
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        if (GetHealth() < GetMaxHealth()) SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + m_healthRegen * regenMultiplier * dt));
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * staminaMultiplier * dt);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * eitrMultiplier * dt);
    }

    public void SetMaxStamina(float stamina, bool flashBar)
    {
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, stamina);
    }

    public void SetMaxEitr(float eitr, bool flashBar)
    {
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, eitr);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;

    public void UseStamina(float v)
    {
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    /// <summary>
    /// This stub returns the field alone. The game adds carry bonuses from status effects.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    /// <summary>
    /// These are fixed at 1 in this stub. The game derives both factors from the movement modifiers
    /// of equipped items.
    /// </summary>
    public float GetJogSpeedFactor() => 1f;
    public float GetRunSpeedFactor() => 1f;

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null) return false;
        if (mode == RequirementMode.IsKnown) return true;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) return false;
        }
        return true;
    }

    public void Save(ZPackage pkg)
    {
        // This stub writes only a version, the name, health, stamina and custom data. The game's
        // player save also holds the inventory, known recipes and more, so the two layouts do not
        // match.
        pkg.Write(1);
        pkg.Write(GetPlayerName());
        pkg.Write(GetHealth());
        pkg.Write(m_stamina);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        SetPlayerID(GetPlayerID(), pkg.ReadString());
        SetHealth(pkg.ReadSingle());
        m_stamina = pkg.ReadSingle();
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}
