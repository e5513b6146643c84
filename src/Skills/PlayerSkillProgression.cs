/*
 * Tracks a player's purchasable skill ranks, stores them in the player's custom data and mirrors
 * them onto the networked object so that other clients can read them. The owning client reads
 * ranks from an in-memory dictionary, which Load fills lazily from the current keys or, failing
 * that, from legacy keys; other clients read the networked integers instead. Every rank change
 * goes through SetRank, which clamps the value, saves it, raises RankChanged and refreshes
 * summons. Callers bracket character loading with BeginPlayerDataLoad and CompletePlayerDataLoad,
 * and call PrepareForPlayerSave before saving, so ranks are not read or written while half-loaded.
 * The class also runs the Second Life cooldown and routes combat effect requests to the owning
 * client.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.UI;
using UnityEngine;

namespace CharacterProgressionMod.Skills;

public sealed class PlayerSkillProgression : MonoBehaviour
{
    private const string SaveKeyPrefix = "Lorrerel!Skill!";
    private const string LegacySaveKeyPrefix = "LevelingSystem_";
    private const string SecondLifeReadyAtKey = "Lorrerel!SecondLifeReadyAt";
    /// <summary>
    /// Holds the owner's authoritative ranks once Load has run; until then it is empty and every
    /// owner lookup yields 0.
    /// </summary>
    private readonly Dictionary<SkillId, int> _ranks = new();
    private Player _player;
    private PluginConfig _config;
    private bool _loaded;
    private bool _playerDataLoading;
    private string _combatEffectRpcId;
    /// <summary>
    /// Stores an absolute Time.time value, so protection lasts until the game clock passes it.
    /// </summary>
    private float _secondLifeProtectionUntil;

    /// <summary>
    /// Gives the key suffix under LegacySaveKeyPrefix for each skill. Skills missing from this map
    /// have no legacy value and load as 0 unless stored under the current prefix.
    /// </summary>
    private static readonly IReadOnlyDictionary<SkillId, string> LegacySkillNames = new Dictionary<SkillId, string>
    {
        [SkillId.Vitality] = "HP",
        [SkillId.HealthRegen] = "HPRegen",
        [SkillId.Endurance] = "Stamina",
        [SkillId.StaminaRegen] = "StaminaRegen",
        [SkillId.ArcaneCapacity] = "Eitr",
        [SkillId.EitrRegen] = "EitrRegen",
        [SkillId.CarryWeight] = "CarryWeight",
        [SkillId.MovementSpeed] = "MovementSpeed",
        [SkillId.Woodcutting] = "Woodcutting",
        [SkillId.Mining] = "Mining",
        [SkillId.PhysicalDamage] = "PhysicalDamage",
        [SkillId.ElementalDamage] = "ElementalDamage",
        [SkillId.PhysicalResistance] = "PhysicalResistance",
        [SkillId.ElementalResistance] = "ElementalResistance",
        [SkillId.SlashResistance] = "ResistanceSlash",
        [SkillId.BluntResistance] = "ResistanceBlunt",
        [SkillId.PierceResistance] = "ResistancePierce",
        [SkillId.FireResistance] = "ResistanceFire",
        [SkillId.FrostResistance] = "ResistanceFrost",
        [SkillId.LightningResistance] = "ResistanceLightning",
        [SkillId.PoisonResistance] = "ResistancePoison",
        [SkillId.SpiritResistance] = "ResistanceSpirit",
        [SkillId.CriticalChance] = "CriticalChance",
        [SkillId.CriticalDamage] = "CriticalDamage"
    };

    public Player Player => _player;

    public event Action<SkillId, int, int> RankChanged;
    public event Action SkillsReset;
    public event Action<Vector3, CombatEffectType> CombatEffectRequested;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _combatEffectRpcId = RpcId.Generate("CombatSkillEffect");
        // The RPC is registered only when the view already has a ZDO.
        if (_player.m_nview?.GetZDO() is not null)
        {
            _player.m_nview.Register<Vector3, int>(_combatEffectRpcId, RPC_CombatEffect);
        }
    }

    private void Start()
    {
        Load();
    }

    /// <summary>
    /// Must be called before ranks can load, because Load returns early while _config is null.
    /// EnsureLoaded retries on later calls.
    /// </summary>
    public void Configure(PluginConfig config)
    {
        _config = config;
    }

    public int GetRank(SkillId id)
    {
        // Non-owners have no local save data, so they read the rank the owner published to the
        // ZDO. The value is clamped to 0..MaxRank, and a missing value counts as 0.
        if (_player is not null && !_player.IsOwner())
        {
            var networkRank = _player.m_nview?.GetZDO()?.GetInt(GetNetworkRankKey(id));
            return Mathf.Clamp(networkRank ?? 0, 0, SkillCatalog.Get(id).MaxRank);
        }
        // Inside the load window this returns 0 instead of triggering Load, which would return
        // early anyway.
        if (_playerDataLoading && !_loaded)
        {
            return 0;
        }

        EnsureLoaded();
        return _ranks.TryGetValue(id, out var rank) ? rank : 0;
    }

    /// <summary>
    /// Marks character data as loading before Valheim/server component Load/Start methods run.
    /// This prevents zeroed temporary skills from entering runtime stat caches.
    /// </summary>
    public void BeginPlayerDataLoad()
    {
        _playerDataLoading = true;
        _loaded = false;
        _ranks.Clear();
    }

    /// <summary>
    /// Restores saved or legacy data before the normal Player.Load() stat pipeline resumes.
    /// </summary>
    public void CompletePlayerDataLoad()
    {
        // Load returns early while _loaded is true, so the flag and dictionary are reset to force
        // a fresh read.
        _playerDataLoading = false;
        _loaded = false;
        _ranks.Clear();
        Load();
    }

    /// <summary>
    /// Captures the in-memory values before Player.Save() writes character data.
    /// Prevents empty startup states from overwriting loaded saved values.
    /// </summary>
    public void PrepareForPlayerSave()
    {
        if (_loaded && !_playerDataLoading)
        {
            Save();
        }
    }

    public float GetBonus(SkillId id)
    {
        var definition = SkillCatalog.Get(id);
        // A disabled skill gives no bonus, even if ranks are still stored for it.
        if (!definition.Enabled)
        {
            return 0f;
        }

        // With BaseBonus 0, BonusPerRank 2 and rank 5, the bonus is 10, and GetMultiplier returns
        // 1 + 10/100 = 1.1.
        return definition.BaseBonus + (GetRank(id) * definition.BonusPerRank);
    }

    public float GetMultiplier(SkillId id)
    {
        return 1f + GetBonus(id) / 100f;
    }

    public int GetSpentPoints()
    {
        EnsureLoaded();
        // Only enabled skills count, so ranks in a disabled skill free up their points.
        return SkillCatalog.Definitions.Where(definition => definition.Enabled).Sum(definition => GetRank(definition.Id) * definition.PointCost);
    }

    public int GetAvailablePoints()
    {
        var level = GetComponent<PlayerLevelProgression>();
        // A missing level component counts as level 1, and a missing config as 1 point per level.
        // At level 7 with 1.5 points per level, floor(10.5) gives 10 earned points. With 12 spent,
        // the result is clamped to 0.
        var earnedPoints = Mathf.FloorToInt((level == null ? 1 : Mathf.Max(1, level.GetLevel())) * (_config?.SkillPointsPerLevel.Value ?? 1f));
        return Mathf.Max(0, earnedPoints - GetSpentPoints());
    }

    public bool TryAddRank(SkillId id)
    {
        return TryAddRanks(id, 1) > 0;
    }

    public int TryAddRanks(SkillId id, int requestedRanks)
    {
        EnsureLoaded();
        var definition = SkillCatalog.Get(id);
        if (!_player.IsOwner() || !definition.Enabled || requestedRanks <= 0)
        {
            return 0;
        }

        var currentRank = GetRank(id);
        // Available points are computed before adding any rank, so the whole batch is priced
        // against one budget.
        var affordableRanks = GetAvailablePoints() / definition.PointCost;
        // With MaxRank 10, current rank 8, 7 available points and a cost of 3, affordability
        // allows 2 and the cap allows 2. A request for 5 therefore adds 2.
        var addedRanks = Mathf.Min(requestedRanks, Mathf.Min(definition.MaxRank - currentRank, affordableRanks));
        if (addedRanks <= 0)
        {
            return 0;
        }

        SetRank(id, currentRank + addedRanks);
        return addedRanks;
    }

    public bool TryRemoveRank(SkillId id)
    {
        return TryRemoveRanks(id, 1) > 0;
    }

    public int TryRemoveRanks(SkillId id, int requestedRanks)
    {
        EnsureLoaded();
        if (!_player.IsOwner() || !(_config?.AllowSkillRefunds.Value ?? true) || requestedRanks <= 0)
        {
            return 0;
        }

        var currentRank = GetRank(id);
        if (currentRank <= 0)
        {
            return 0;
        }

        // No points are stored directly: refunded points reappear because GetSpentPoints is
        // derived from the ranks.
        var removedRanks = Mathf.Min(requestedRanks, currentRank);
        SetRank(id, currentRank - removedRanks);
        return removedRanks;
    }

    /// <summary>Checks whether a skill currently contributes to gameplay.</summary>
    public bool HasSkill(SkillId id)
    {
        return SkillCatalog.Get(id).Enabled && GetRank(id) > 0;
    }

    /// <summary>Second Life protection window after a lethal hit is prevented.</summary>
    public bool IsSecondLifeProtected => Time.time < _secondLifeProtectionUntil;

    /// <summary>Remaining Second Life cooldown persisted via player CustomData.</summary>
    public double GetSecondLifeRemainingSeconds()
    {
        // The cooldown is stored as UTC ticks in custom data, so it runs on wall-clock time and
        // persists with the character. A missing or unparseable value means Second Life is ready.
        if (_player == null || !_player.m_customData.TryGetValue(SecondLifeReadyAtKey, out var readyAt)
            || !long.TryParse(readyAt, NumberStyles.Integer, CultureInfo.InvariantCulture, out var readyTicks))
        {
            return 0d;
        }

        return Math.Max(0d, new DateTime(readyTicks, DateTimeKind.Utc).Subtract(DateTime.UtcNow).TotalSeconds);
    }

    /// <summary>Activates Second Life if owned and off cooldown.</summary>
    public bool TryActivateSecondLife()
    {
        EnsureLoaded();
        if (!_player.IsOwner() || !HasSkill(SkillId.SecondLife) || GetSecondLifeRemainingSeconds() > 0d)
        {
            return false;
        }

        // The cooldown is written before the heal, so a second lethal hit in the same moment finds
        // Second Life on cooldown. Without a config it defaults to 600 seconds.
        var cooldownSeconds = _config?.SecondLifeCooldownSeconds.Value ?? 600f;
        var readyAt = DateTime.UtcNow.AddSeconds(cooldownSeconds);
        _player.m_customData[SecondLifeReadyAtKey] = readyAt.Ticks.ToString(CultureInfo.InvariantCulture);
        // Opens a 3-second window, checked through IsSecondLifeProtected.
        _secondLifeProtectionUntil = Time.time + 3f;
        _player.SetHealth(_player.GetMaxHealth());
        var seman = _player.GetSEMan();
        seman.RemoveStatusEffect(SEMan.s_statusEffectBurning);
        seman.RemoveStatusEffect(SEMan.s_statusEffectPoison);
        seman.RemoveStatusEffect(SEMan.s_statusEffectSpirit);
        seman.RemoveStatusEffect(SEMan.s_statusEffectFrost);
        _player.Message(MessageHud.MessageType.Center, LocalizationSetup.Translate("$ls_second_life_triggered"));
        SkillVisualEffects.PlayLevelUp(_player);
        return true;
    }

    public void ResetRank(SkillId id)
    {
        EnsureLoaded();
        if (_player.IsOwner() && (_config?.AllowSkillRefunds.Value ?? true))
        {
            SetRank(id, 0);
        }
    }

    public void RequestCombatEffect(Vector3 position, CombatEffectType effectType)
    {
        if (_player is null || _player.m_nview?.GetZDO() is null)
        {
            return;
        }

        // The owner raises the event directly with sender 0. Other clients send the request over
        // the network view, and RPC_CombatEffect ignores it anywhere except the owner.
        if (_player.IsOwner())
        {
            RPC_CombatEffect(0, position, (int)effectType);
            return;
        }

        _player.m_nview.InvokeRPC(_combatEffectRpcId, position, (int)effectType);
    }

    public void ResetAll()
    {
        EnsureLoaded();
        if (!_player.IsOwner() || !(_config?.AllowSkillRefunds.Value ?? true))
        {
            return;
        }

        foreach (var definition in SkillCatalog.Definitions)
        {
            if (GetRank(definition.Id) > 0)
            {
                // Each skill is written without saving, and one Save follows the loop. RankChanged
                // still fires for each changed skill before SkillsReset.
                SetRank(definition.Id, 0, save: false);
            }
        }

        Save();
        SkillsReset?.Invoke();
    }

    private void SetRank(SkillId id, int rank, bool save = true)
    {
        var definition = SkillCatalog.Get(id);
        var previousRank = GetRank(id);
        // Clamping happens after previousRank is read. A request that clamps to the current rank
        // is a no-op and raises no event.
        rank = Mathf.Clamp(rank, 0, definition.MaxRank);
        if (previousRank == rank)
        {
            return;
        }

        _ranks[id] = rank;
        if (save)
        {
            // Saving comes before RankChanged, so handlers see the new value in custom data and on
            // the ZDO.
            Save();
        }

        RankChanged?.Invoke(id, previousRank, rank);
        if (id == SkillId.SummonHealth)
        {
            SummonBonusService.RefreshOwnedSummons(_player);
        }
    }

    private void RPC_CombatEffect(long sender, Vector3 position, int effectType)
    {
        // The effect type arrives as a raw int from the network, so values outside
        // CombatEffectType are dropped.
        if (!_player.IsOwner() || !Enum.IsDefined(typeof(CombatEffectType), effectType))
        {
            return;
        }

        CombatEffectRequested?.Invoke(position, (CombatEffectType)effectType);
    }

    private void EnsureLoaded()
    {
        if (!_loaded)
        {
            Load();
        }
    }

    private void Load()
    {
        // While any precondition fails, _loaded stays false and GetRank keeps returning 0 from the
        // empty dictionary.
        if (_loaded || _playerDataLoading || _player is null || _config is null)
        {
            return;
        }

        var migrated = false;
        foreach (var definition in SkillCatalog.Definitions)
        {
            var rank = 0;
            if (_player.m_customData.TryGetValue(SaveKeyPrefix + definition.Id, out var value))
            {
                // A current key takes precedence even if it fails to parse; TryParse then leaves
                // rank at 0 and the legacy key is not consulted.
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out rank);
            }
            else if (LegacySkillNames.TryGetValue(definition.Id, out var legacyName)
                     && _player.m_customData.TryGetValue(LegacySaveKeyPrefix + legacyName, out var legacyValue)
                     && int.TryParse(legacyValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out rank))
            {
                // Migration is flagged only when a legacy value actually parses, and the legacy
                // keys are left in custom data.
                migrated = true;
            }

            _ranks[definition.Id] = Mathf.Clamp(rank, 0, definition.MaxRank);
        }

        // The flag is set before Save and PublishRanks, because both iterate _ranks and Save is
        // also gated on it elsewhere.
        _loaded = true;
        if (migrated)
        {
            Save();
            Jotunn.Logger.LogInfo("Migrated original LevelingSystem skill ranks to the extended skill system.");
        }
        // Publishes the ranks even when nothing migrated, so remote clients see loaded ranks on
        // the ZDO.
        PublishRanks();
    }

    private void Save()
    {
        if (!_player.IsOwner())
        {
            return;
        }

        // Writes every entry in the dictionary, so an empty dictionary writes nothing and leaves
        // existing keys untouched.
        foreach (var rank in _ranks)
        {
            _player.m_customData[SaveKeyPrefix + rank.Key] = rank.Value.ToString(CultureInfo.InvariantCulture);
            _player.m_nview?.GetZDO()?.Set(GetNetworkRankKey(rank.Key), rank.Value);
        }
    }

    private void PublishRanks()
    {
        if (!_player.IsOwner())
        {
            return;
        }

        foreach (var rank in _ranks)
        {
            _player.m_nview?.GetZDO()?.Set(GetNetworkRankKey(rank.Key), rank.Value);
        }
    }

    private static int GetNetworkRankKey(SkillId id)
    {
        // Save and PublishRanks write under this key, and GetRank reads it on remote clients. It
        // is built from the fixed prefix plus the enum member name, then hashed to an int ZDO key,
        // so renaming a SkillId changes the key.
        return ("LevelingSystem.Skill." + id).GetStableHashCode();
    }
}
