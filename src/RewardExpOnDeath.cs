/*
 * Grants experience to nearby players when a creature dies, and separately remembers the player
 * who last attacked it. Start hooks the death event of the Character on the same GameObject. Only
 * the owner instance awards anything. The handler scales the table's base reward by star level and
 * gives the full amount to each living player in range that has a PlayerLevelProgression.
 */
using CharacterProgressionMod.Core;
using UnityEngine;

namespace CharacterProgressionMod
{
	public sealed class RewardExpOnDeath : MonoBehaviour
    {
        private Character _character;
        private XpTable _creatureExperienceTable;
        private Player _lastPlayerAttacker;
        private float _lastPlayerAttackTime;

        public static float NearbyPlayerXpRadius { get; set; } = 50;

        public static float LevelXpBonusPerStar { get; set; } = 0.5f;

        public static XpTable CreatureExperienceTable { get; set; }

        private void Start()
        {
            if (!TryGetComponent(out _character))
            {
                return;
            }

            _creatureExperienceTable = CreatureExperienceTable;
            _character.m_onDeath += Character_OnDeath;
        }

        private void Character_OnDeath()
        {
            Jotunn.Logger.LogDebug($"Are we the owner of {_character.name}?: {_character.IsOwner()}");

            // Unsubscribing comes before the owner check, so the handler is detached on non-owners
            // too, and they return right after.
            _character.m_onDeath -= Character_OnDeath;

            if (!_character.IsOwner())
            {
                return;
            }

            // Unity appends "(Clone)" to instantiated objects. The suffix is removed so the name
            // can match a table key.
            var characterName = _character.name.Replace("(Clone)", string.Empty).Trim();
            // The table cached in Start is preferred. The static one is read again here in case it
            // was null at Start. A missing table or entry gives 0, which means no reward.
            var xp = (_creatureExperienceTable ?? CreatureExperienceTable)?.GetXp(characterName) ?? 0;
            if (xp <= 0)
            {
                return;
            }

            var starLevel = Mathf.Max(0, _character.GetLevel() - 1);
            var xpBonusPerStar = PluginRuntime.Config?.CreatureLevelXpBonusPerStar.Value ?? LevelXpBonusPerStar;
            var nearbyXpRadius = PluginRuntime.Config?.NearbyXpRadius.Value ?? NearbyPlayerXpRadius;
            // A level 3 creature has 2 stars. With base 20 and bonus 0.5, the reward is
            // 20*(1+2*0.5)=40, and it is never less than 1.
            xp = Mathf.Max(1, Mathf.RoundToInt(xp * (1 + starLevel * xpBonusPerStar)));
            var characterPosition = _character.transform.position;

            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, characterPosition) > nearbyXpRadius)
                {
                    continue;
                }

                if (!player.TryGetComponent(out PlayerLevelProgression progression))
                {
                    continue;
                }

                // Each qualifying player gets the whole amount; it is not split among them.
                progression.AddExperience(xp);
            }
        }

        public void RegisterPlayerAttacker(Player player)
        {
            if (player == null)
            {
                return;
            }

            _lastPlayerAttacker = player;
            _lastPlayerAttackTime = Time.time;
        }

        /// <summary>
        /// Returns the last registered attacker only if it was registered no more than
        /// maximumAgeSeconds ago by Time.time. Otherwise it returns null.
        /// </summary>
        public Player GetRecentPlayerAttacker(float maximumAgeSeconds = 30f)
        {
            if (_lastPlayerAttacker != null && Time.time - _lastPlayerAttackTime <= maximumAgeSeconds)
            {
                return _lastPlayerAttacker;
            }

            return null;
        }
    }
}
