using System;
using System.Collections.Generic;
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    /// <summary>
    /// Resolves the player that currently owns a tamed or summoned creature.
    /// Other mods can register their own resolvers.
    /// </summary>
    public static class SummonOwnerResolver
    {
        /// <summary>
        /// Stores the owning player's ID on the creature so ownership survives while the follow
        /// target is unset.
        /// </summary>
        private static readonly int OwnerPlayerIdKey = StringExtensionMethods.GetStableHashCode("LevelingSystem.OwnerPlayerId");
        private static readonly List<Func<Character, Player>> ExternalResolvers = new List<Func<Character, Player>>();

        public static void RegisterResolver(Func<Character, Player> resolver)
        {
            // A resolver is added once; the same delegate registered twice is ignored.
            if (resolver != null && !ExternalResolvers.Contains(resolver)) ExternalResolvers.Add(resolver);
        }

        public static void UnregisterResolver(Func<Character, Player> resolver) => ExternalResolvers.Remove(resolver);

        /// <summary>
        /// Records ownership and reapplies the health bonus at once; the ID is written only where
        /// this client owns the ZDO, but the bonus call runs either way.
        /// </summary>
        public static void RememberOwner(Character summon, Player owner)
        {
            if (summon == null || owner == null || summon.IsPlayer()) return;
            var zdo = summon.m_nview?.GetZDO();
            if (zdo != null && summon.IsOwner()) zdo.Set(OwnerPlayerIdKey, owner.GetPlayerID());
            SummonBonusService.ApplyHealthBonus(summon, owner);
        }

        /// <summary>
        /// Tries sources in order: external resolvers, the AI follow target, the stored owner ID,
        /// then the follow name in the ZDO. The first match wins and returns null when none is
        /// found.
        /// </summary>
        public static Player Resolve(Character summon)
        {
            if (summon == null || summon.IsPlayer()) return null;

            // A copy is iterated so a resolver can register or unregister during the loop; a
            // throwing resolver is logged and skipped.
            foreach (var resolver in ExternalResolvers.ToArray())
            {
                try
                {
                    var owner = resolver(summon);
                    if (owner != null)
                    {
                        RememberOwner(summon, owner);
                        return owner;
                    }
                }
                catch (Exception exception) { Jotunn.Logger.LogWarning("A summon owner resolver failed: " + exception.Message); }
            }

            var zdo = summon.m_nview?.GetZDO();
            long ownerId = zdo?.GetLong(OwnerPlayerIdKey, 0L) ?? 0L;
            if (summon.GetBaseAI() is MonsterAI ai)
            {
                var followTarget = ai.GetFollowTarget();
                var followedPlayer = followTarget == null ? null : followTarget.GetComponent<Player>();
                // A followed player already stored is not remembered again on every hit.
                if (followedPlayer != null) { if (followedPlayer.GetPlayerID() != ownerId) RememberOwner(summon, followedPlayer); return followedPlayer; }
            }

            if (ownerId != 0L)
            {
                var remembered = FindPlayer(ownerId);
                // A stored ID whose player is not loaded falls through to the follow name.
                if (remembered != null) return remembered;
            }

            if (zdo != null)
            {
                // Matching by name picks the first player with that display name, so duplicate
                // names resolve to the first one found.
                string followName = zdo.GetString(ZDOVars.s_follow, string.Empty);
                if (!string.IsNullOrWhiteSpace(followName))
                {
                    foreach (var candidate in Player.GetAllPlayers())
                    {
                        if (candidate != null && candidate.GetPlayerName() == followName)
                        {
                            RememberOwner(summon, candidate);
                            return candidate;
                        }
                    }
                }
            }
            return null;
        }

        private static Player FindPlayer(long playerId)
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == playerId) return player;
            }
            return null;
        }
    }
}
