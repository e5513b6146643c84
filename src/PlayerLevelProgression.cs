using System.Globalization;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using CharacterProgressionMod.UI;
using UnityEngine;

namespace CharacterProgressionMod;

/// <summary>
/// The character level and the experience toward the next level. The owner keeps both in the
/// player's custom data and publishes them in the ZDO; other peers read the level from there and
/// send their changes to the owner.
/// </summary>
public sealed class PlayerLevelProgression : MonoBehaviour
{
    private const string LevelKey = "Lorrerel!Level";
    private const string ExperienceKey = "Lorrerel!Experience";
    private static readonly int NetworkLevelKey = "LevelingSystem.Level".GetStableHashCode();
    private Player _player;
    private LevelExperienceTable _levelExperienceTable;
    private int _level = 1;
    private int _experience;
    private bool _loaded;
    private bool _playerDataLoading;
    private string _addExperienceRpcId;
    private string _setLevelRpcId;

    /// <summary>
    /// A new table applies at once: the level is kept within its max level.
    /// </summary>
    public LevelExperienceTable LevelExperienceTable
    {
        get => _levelExperienceTable;
        set
        {
            _levelExperienceTable = value;
            if (_loaded)
            {
                SetLevel(_level, _experience);
            }
        }
    }

    public PluginConfig Config { get; set; }

    private int MaxLevel => _levelExperienceTable?.MaxLevel ?? int.MaxValue;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _addExperienceRpcId = RpcId.Generate("AddExperience");
        _setLevelRpcId = RpcId.Generate("SetLevel");
        if (_player.m_nview?.GetZDO() is not null)
        {
            _player.m_nview.Register<int>(_addExperienceRpcId, RPC_AddExperience);
            _player.m_nview.Register<int>(_setLevelRpcId, RPC_SetLevel);
        }
    }

    private void Start()
    {
        Load();
    }

    /// <summary>
    /// A peer that does not own the player reads the level that the owner published.
    /// </summary>
    public int GetLevel()
    {
        if (_player is not null && !_player.IsOwner())
        {
            return Mathf.Max(1, _player.m_nview?.GetZDO()?.GetInt(NetworkLevelKey, 1) ?? 1);
        }

        EnsureLoaded();
        return _level;
    }

    public int GetExperience()
    {
        EnsureLoaded();
        return _experience;
    }

    /// <summary>
    /// Experience needed at the current level to reach the next one; 0 at the max level.
    /// </summary>
    public int GetExperienceForNextLevel() => _levelExperienceTable?.GetExperienceForNextLevel(GetLevel()) ?? 0;

    public bool IsMaxLevel() => GetLevel() >= MaxLevel;

    /// <summary>
    /// Off the owner the amount travels to the owner, who scales it by Wisdom and carries it over
    /// each level boundary up to the max level.
    /// </summary>
    public void AddExperience(int amount)
    {
        if (amount <= 0 || _player is null)
        {
            return;
        }

        if (!_player.IsOwner())
        {
            _player.m_nview?.InvokeRPC(_addExperienceRpcId, amount);
            return;
        }

        EnsureLoaded();
        var skills = GetComponent<PlayerSkillProgression>();
        var experience = _experience + Mathf.RoundToInt(amount * (skills == null ? 1f : skills.GetMultiplier(SkillId.ExperienceGain)));
        var level = _level;
        while (level < MaxLevel && experience >= _levelExperienceTable.GetExperienceForNextLevel(level))
        {
            experience -= _levelExperienceTable.GetExperienceForNextLevel(level);
            ++level;
            SkillVisualEffects.PlayLevelUp(_player);
        }

        SetLevel(level, experience);
    }

    /// <summary>
    /// Off the owner this only sends the request; the owner applies it, within 1 and the max level.
    /// </summary>
    public void RequestSetLevel(int level)
    {
        if (_player is null)
        {
            return;
        }

        if (!_player.IsOwner())
        {
            _player.m_nview?.InvokeRPC(_setLevelRpcId, level);
            return;
        }

        EnsureLoaded();
        SetLevel(level, 0);
    }

    /// <summary>
    /// Marks character data as loading, so nothing is written until CompletePlayerDataLoad.
    /// </summary>
    public void BeginPlayerDataLoad()
    {
        _playerDataLoading = true;
        _loaded = false;
    }

    public void CompletePlayerDataLoad()
    {
        _playerDataLoading = false;
        _loaded = false;
        Load();
    }

    public void PrepareForPlayerSave()
    {
        if (_loaded && !_playerDataLoading)
        {
            Save();
        }
    }

    private void RPC_AddExperience(long sender, int amount)
    {
        if (_player.IsOwner())
        {
            AddExperience(amount);
        }
    }

    private void RPC_SetLevel(long sender, int level)
    {
        if (_player.IsOwner())
        {
            RequestSetLevel(level);
        }
    }

    private void SetLevel(int level, int experience)
    {
        _level = Mathf.Clamp(level, 1, MaxLevel);
        // Experience is not kept at the max level, where there is no next level to reach.
        _experience = _level >= MaxLevel ? 0 : Mathf.Max(0, experience);
        Save();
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
        if (_loaded || _playerDataLoading || _player is null)
        {
            return;
        }

        _level = 1;
        _experience = 0;
        if (_player.m_customData.TryGetValue(LevelKey, out var level))
        {
            int.TryParse(level, NumberStyles.Integer, CultureInfo.InvariantCulture, out _level);
        }

        if (_player.m_customData.TryGetValue(ExperienceKey, out var experience))
        {
            int.TryParse(experience, NumberStyles.Integer, CultureInfo.InvariantCulture, out _experience);
        }

        _loaded = true;
        _level = Mathf.Clamp(_level, 1, MaxLevel);
        Publish();
    }

    private void Save()
    {
        if (!_player.IsOwner() || _playerDataLoading)
        {
            return;
        }

        _player.m_customData[LevelKey] = _level.ToString(CultureInfo.InvariantCulture);
        _player.m_customData[ExperienceKey] = _experience.ToString(CultureInfo.InvariantCulture);
        Publish();
    }

    private void Publish()
    {
        if (_player.IsOwner())
        {
            _player.m_nview?.GetZDO()?.Set(NetworkLevelKey, _level);
        }
    }
}
