/*
 * Checks each skill's effect through the game's own methods: Learn raises the local player to
 * level 100 and asserts that every requested rank was granted, Hit applies one HitData and returns
 * the health the target lost, and DoubleTapJump feeds the game four Jump frames. Expected values
 * are written as products of base values and per-rank bonuses, so each assertion shows the
 * arithmetic the skill must follow. Each test starts its own host on a fresh config, and state
 * shared across tests, such as the session id or a registered summon resolver, is put back in a
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Example;
using CharacterProgressionMod.Skills;
using UnityEngine;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class SkillTests
    {
        [Fact]
        public void StatSkillsFollowTheirBonusWhenTheGameRecomputesStats()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            Learn(host, (SkillId.Vitality, 2), (SkillId.Endurance, 2), (SkillId.ArcaneCapacity, 2), (SkillId.CarryWeight, 3),
                (SkillId.HealthRegen, 5), (SkillId.StaminaRegen, 5), (SkillId.EitrRegen, 5), (SkillId.MovementSpeed, 5));
            host.Tick();
            // Two Vitality ranks at the +5 per rank shown in the menu add 10, so 35 means a base
            // of 25.
            Assert.Equal(35f, player.GetMaxHealth());
            Assert.Equal(60f, player.GetMaxStamina());
            Assert.Equal(10f, player.GetMaxEitr());
            Assert.Equal(330f, player.GetMaxCarryWeight());
            // Five MovementSpeed ranks raise both the jog and the run factor to 1.05, compared to
            // four decimals.
            Assert.Equal(1.05f, player.GetJogSpeedFactor(), 4);
            Assert.Equal(1.05f, player.GetRunSpeedFactor(), 4);

            // A second of regeneration: health 1 × 1.1, stamina 5 × 1.1, eitr 2 × 1.05 (half the bonus).
            player.SetHealth(10f);
            player.UseStamina(30f);
            float stamina = player.GetStamina(), eitr = player.GetEitr();
            // One tick with a one-second delta, so the gains equal the per-second rates in the
            // comment above.
            host.Tick(1, 1f);
            Assert.Equal(11.1f, player.GetHealth(), 3);
            Assert.Equal(stamina + 5.5f, player.GetStamina(), 3);
            Assert.Equal(eitr + 2.1f, player.GetEitr(), 3);
        }

        [Fact]
        public void DamageSkillsScaleAPlayersHitAndCriticalsRequestTheirEffect()
        {
            using var host = Plugin.Start();
            PlayerSkillProgression skills = Learn(host, (SkillId.PhysicalDamage, 5), (SkillId.ElementalDamage, 10));
            var effects = new List<CombatEffectType>();
            // The handler records every effect the skills request, so an empty list proves that a
            // plain hit requests none.
            skills.CombatEffectRequested += (_, type) => effects.Add(type);
            Character boar = host.SpawnCreature("Boar");
            // A large pool keeps the boar alive, so the health lost equals the full damage: slash
            // 10 × 1.1 from five PhysicalDamage ranks plus fire 10 × 1.2 from ten ElementalDamage
            // ranks.
            boar.SetMaxHealth(1000f);
            Assert.Equal(11f + 12f, Hit(boar, host.LocalPlayer, new HitData.DamageTypes { m_slash = 10f, m_fire = 10f }), 3);
            Assert.Empty(effects);

            // A chance of 100 % makes the critical certain; its damage is 50 % base + 2 × 5 %.
            SkillCatalog.Get(SkillId.CriticalChance).Tuning.BonusPerRank.Value = 100f;
            Learn(host, (SkillId.CriticalChance, 1), (SkillId.CriticalDamage, 2));
            Assert.Equal(23f * 1.6f, Hit(boar, host.LocalPlayer, new HitData.DamageTypes { m_slash = 10f, m_fire = 10f }), 3);
            Assert.Equal(new[] { CombatEffectType.CriticalHit }, effects);
        }

        [Fact]
        public void ResistancesMultiplyOnHitsTakenAndClampAtZero()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            Learn(host, (SkillId.PhysicalResistance, 10), (SkillId.ElementalResistance, 5),
                (SkillId.SlashResistance, 1), (SkillId.BluntResistance, 2), (SkillId.PierceResistance, 3), (SkillId.FireResistance, 4),
                (SkillId.FrostResistance, 5), (SkillId.LightningResistance, 6), (SkillId.PoisonResistance, 7), (SkillId.SpiritResistance, 8));
            // Each entry pairs 10 points of one damage type with the loss expected after both
            // multipliers.
            Character boar = host.SpawnCreature("Boar");
            // Each specific resistance is 2 % a rank, on top of 10 % physical or 5 % elemental.
            var hits = new (HitData.DamageTypes damage, float taken)[]
            {
                (new HitData.DamageTypes { m_slash = 10f }, 10f * 0.9f * 0.98f),
                (new HitData.DamageTypes { m_blunt = 10f }, 10f * 0.9f * 0.96f),
                (new HitData.DamageTypes { m_pierce = 10f }, 10f * 0.9f * 0.94f),
                (new HitData.DamageTypes { m_fire = 10f }, 10f * 0.95f * 0.92f),
                (new HitData.DamageTypes { m_frost = 10f }, 10f * 0.95f * 0.9f),
                (new HitData.DamageTypes { m_lightning = 10f }, 10f * 0.95f * 0.88f),
                (new HitData.DamageTypes { m_poison = 10f }, 10f * 0.95f * 0.86f),
                (new HitData.DamageTypes { m_spirit = 10f }, 10f * 0.95f * 0.84f)
            };
            // Health is reset to 25 before each hit, so the player stays alive and every hit is
            // measured on its own.
            foreach (var (damage, taken) in hits)
            {
                player.SetHealth(25f);
                // For example, slash: 10 × 0.9 × 0.98 = 8.82.
                Assert.Equal(taken, Hit(player, boar, damage), 3);
            }

            // Ten ranks at 20 each make a 200 % physical resistance; its factor clamps at zero, so
            // the hit deals nothing instead of healing.
            SkillCatalog.Get(SkillId.PhysicalResistance).Tuning.BonusPerRank.Value = 20f;
            Assert.Equal(0f, Hit(player, boar, new HitData.DamageTypes { m_slash = 10f }));
        }

        [Fact]
        public void UnyieldingWardNegatesWeakHitsOfHostileNonBossMonstersOnly()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            PlayerSkillProgression skills = Learn(host, (SkillId.WeakHitImmunity, 5));
            var effects = new List<CombatEffectType>();
            skills.CombatEffectRequested += (_, type) => effects.Add(type);
            // A chest item gives durability loss something to show, starting at 100.
            player.m_chestItem = new ItemDrop.ItemData();
            Character boar = host.SpawnCreature("Boar");
            // With five ranks a 5-point hit is negated outright, the armour keeps its durability
            // and one WeakHitBlocked effect is requested; at 6 the whole hit lands and durability
            // falls to 94.
            Assert.Equal(0f, Hit(player, boar, new HitData.DamageTypes { m_slash = 5f }));
            Assert.Equal(100f, player.m_chestItem.m_durability);
            Assert.Equal(new[] { CombatEffectType.WeakHitBlocked }, effects);
            Assert.Equal(6f, Hit(player, boar, new HitData.DamageTypes { m_slash = 6f }));
            Assert.Equal(94f, player.m_chestItem.m_durability);

            // A boss's weak hit passes until WeakHitImmunityAffectsBosses is set; a player
            // attacker's weak hit passes even then.
            boar.m_boss = true;
            Assert.Equal(3f, Hit(player, boar, new HitData.DamageTypes { m_slash = 3f }));
            PluginRuntime.Config.WeakHitImmunityAffectsBosses.Value = true;
            Assert.Equal(0f, Hit(player, boar, new HitData.DamageTypes { m_slash = 3f }));
            Assert.Equal(3f, Hit(player, host.SpawnPlayer("Other"), new HitData.DamageTypes { m_slash = 3f }));
        }

        [Fact]
        public void CommandedTameIsScaledByItsRememberedOwnersSummonSkills()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            PlayerSkillProgression skills = Learn(host, (SkillId.SummonDamage, 5), (SkillId.SummonHealth, 4));
            var effects = new List<CombatEffectType>();
            skills.CombatEffectRequested += (_, type) => effects.Add(type);
            Character wolf = host.SpawnCreature("Wolf");
            // The wolf is at half health before the command, so the checks show the scaled pool
            // keeps that ratio: 100 × 1.2 = 120 maximum with 60 current.
            wolf.SetMaxHealth(100f);
            wolf.SetHealth(50f);
            wolf.SetTamed(true);
            wolf.gameObject.AddComponent<MonsterAI>();
            Tameable tame = wolf.gameObject.AddComponent<Tameable>();
            tame.Command(player);
            Assert.Equal(120f, wolf.GetMaxHealth(), 3);
            Assert.Equal(60f, wolf.GetHealth(), 3);

            // Commanded again the tame stays and follows nobody; its owner is still remembered.
            tame.Command(player);
            Character boar = host.SpawnCreature("Boar");
            boar.SetMaxHealth(1000f);
            // Five SummonDamage ranks turn 10 slash into 11, and the hit requests SummonHit from
            // the owner's skills.
            Assert.Equal(11f, Hit(boar, wolf, new HitData.DamageTypes { m_slash = 10f }), 3);
            Assert.Equal(new[] { CombatEffectType.SummonHit }, effects);
            // With six ranks the maximum becomes 100 × 1.3 = 130 and the current health, still at
            // half, 65, so an already commanded tame rescales when ranks change.
            skills.TryAddRanks(SkillId.SummonHealth, 2);
            Assert.Equal(130f, wolf.GetMaxHealth(), 3);
            Assert.Equal(65f, wolf.GetHealth(), 3);

            // A registered resolver answers first: here the tame is another player's.
            Player other = host.SpawnPlayer("Other");
            // The resolver names the other player only for this wolf and returns null for any
            // other character.
            Func<Character, Player> resolver = summon => summon == wolf ? other : null;
            SummonOwnerResolver.RegisterResolver(resolver);
            try
            {
                // The other player has no summon ranks, so the hit stays at its base 10.
                Assert.Equal(10f, Hit(boar, wolf, new HitData.DamageTypes { m_slash = 10f }), 3);
            }
            finally
            {
                // Unregistering in finally keeps a failed assertion from leaving the resolver in
                // place for later hits and tests.
                SummonOwnerResolver.UnregisterResolver(resolver);
            }

            // Following a player, the tame is that player's, though the resolver's answer is still stored.
            wolf.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            Assert.Equal(11f, Hit(boar, wolf, new HitData.DamageTypes { m_slash = 10f }), 3);
        }

        [Fact]
        public void TrophyHunterScalesTrophyChancesForAKillerWhoHitWithin30Seconds()
        {
            using var host = Plugin.Start();
            Learn(host, (SkillId.TrophyFind, 20));
            Character boar = host.SpawnCreature("Boar");
            boar.SetMaxHealth(1000f);
            // A bare GameObject carrying an ItemDrop of type Trophy serves as the drop prefab.
            ItemDrop trophy = new GameObject("TrophyBoar").AddComponent<ItemDrop>();
            trophy.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            CharacterDrop drops = boar.gameObject.AddComponent<CharacterDrop>();
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject, m_chance = 0.5f });
            // This one hit records the local player as a recent attacker of the boar; the boar
            // does not need to die.
            Hit(boar, host.LocalPlayer, new HitData.DamageTypes { m_slash = 1f });

            // +100 % doubles the 0.5 chance: every roll drops the trophy, and the chance is put back.
            Assert.True(Enumerable.Range(0, 40).All(_ => drops.GenerateDropList().Count == 1));
            // The raised chance has to be put back after each roll, or repeated rolls would
            // compound it.
            Assert.Equal(0.5f, drops.m_drops[0].m_chance);
            // 31 seconds moves past the 30-second window; at the plain 0.5 the chance that all 40
            // rolls still drop is 0.5^40, so the check below fails only in that case.
            host.Tick(1, 31f);
            Assert.False(Enumerable.Range(0, 40).All(_ => drops.GenerateDropList().Count == 1));
        }

        [Fact]
        public void SecondLifePreventsOneLethalHitPerCooldown()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            Learn(host, (SkillId.SecondLife, 1));
            Character boar = host.SpawnCreature("Boar");
            // Burning, poison, spirit and frost are applied first, so the save can be seen to
            // clear them.
            int[] effects = { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectSpirit, SEMan.s_statusEffectFrost };
            foreach (int effect in effects) player.GetSEMan().AddStatusEffect(effect);
            Hit(player, boar, new HitData.DamageTypes { m_slash = 100f });
            Assert.False(player.IsDead());
            Assert.Equal(25f, player.GetHealth());
            Assert.DoesNotContain(effects, effect => player.GetSEMan().HaveStatusEffect(effect));
            Assert.Equal("Second Life saved you! Cooldown: 10 minutes.", player.m_lastMessage);
            // Within the protection right after the save, another lethal hit does no damage at
            // all.
            Assert.Equal(0f, Hit(player, boar, new HitData.DamageTypes { m_slash = 100f }));

            // Past the 3 s protection, still in the cooldown: the next lethal hit kills.
            host.Tick(1, 3.1f);
            // 3.1 s is past the protection but far inside the ten-minute cooldown, so this hit
            // kills.
            Hit(player, boar, new HitData.DamageTypes { m_slash = 100f });
            Assert.True(player.IsDead());
        }

        [Fact]
        public void MasterBuilderAndRunicMasonWaiveTheirStationButNotTheMaterials()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            Learn(host, (SkillId.RemoteWorkbench, 1));
            ItemDrop wood = new GameObject("Wood").AddComponent<ItemDrop>();
            wood.m_itemData.m_shared.m_name = "$item_wood";
            // Each piece needs two wood and a station of the given name placed at x = 100.
            Piece PieceNeeding(string station)
            {
                CraftingStation craftingStation = new GameObject(station).AddComponent<CraftingStation>();
                craftingStation.m_name = "$" + station;
                craftingStation.transform.position = new Vector3(100f, 0f, 0f);
                Piece piece = new GameObject("piece").AddComponent<Piece>();
                piece.m_craftingStation = craftingStation;
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
                return piece;
            }

            Piece bench = PieceNeeding("piece_workbench"), stone = PieceNeeding("piece_stonecutter");
            // One wood is short of the two required, so the skill waives only the station and the
            // materials still decide.
            player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_wood" } });
            Assert.False(player.HaveRequirements(bench, Player.RequirementMode.CanBuild));
            player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = "$item_wood" } });
            Assert.True(player.HaveRequirements(bench, Player.RequirementMode.CanBuild));
            // The station requirement is waived during the check without clearing the piece's
            // station field.
            Assert.NotNull(bench.m_craftingStation);
            // The workbench skill does not cover the stonecutter; that takes a RemoteStonecutter
            // rank.
            Assert.False(player.HaveRequirements(stone, Player.RequirementMode.CanBuild));
            Learn(host, (SkillId.RemoteStonecutter, 1));
            Assert.True(player.HaveRequirements(stone, Player.RequirementMode.CanBuild));
            Assert.NotNull(stone.m_craftingStation);
        }

        [Fact]
        public void RavensGlideCapsTheFallWhileSpaceIsHeldAndNegatesTheLandingShortlyAfter()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            Learn(host, (SkillId.Gliding, 1));
            // Starting ten metres up leaves room for fifty frames of capped descent.
            player.transform.position = new Vector3(0f, 10f, 0f);
            Input.SetKey(KeyCode.Space, true);
            host.Tick(50);
            // Capped at 3 m/s in Update; one frame of gravity is added after it.
            Assert.InRange(player.GetVelocity().y, -3.3f, -2.9f);
            // Releasing Space ends the glide, yet the landing soon after still costs no health,
            // which stays at 25.
            Input.SetKey(KeyCode.Space, false);
            host.Tick(100);
            Assert.True(player.IsOnGround());
            Assert.Equal(25f, player.GetHealth());

            // Long after gliding, the same fall hurts.
            player.transform.position = new Vector3(0f, 10f, 0f);
            host.Tick(100);
            Assert.True(player.GetHealth() < 25f);
        }

        [Fact]
        public void FireFistAddsFireAndBurnsOnTheFistsOrOnlyOnTheHeldWeapon()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            PlayerSkillProgression skills = Learn(host, (SkillId.FireFist, 1));
            var effects = new List<CombatEffectType>();
            skills.CombatEffectRequested += (_, type) => effects.Add(type);
            Character boar = host.SpawnCreature("Boar");
            boar.SetMaxHealth(1000f);
            Assert.Equal(30f, Hit(boar, player, new HitData.DamageTypes { m_slash = 10f }), 3);
            Assert.Equal(new[] { CombatEffectType.FireFistHit }, effects);

            VisEquipment equipment = player.GetComponent<VisEquipment>();
            host.Tick(15);
            Assert.NotNull(equipment.m_rightHand.Find("LevelingSystem Fire Fist"));
            Assert.NotNull(equipment.m_leftHand.Find("LevelingSystem Fire Fist"));
            var weapon = new GameObject("Sword");
            weapon.transform.SetParent(equipment.m_rightHand, false);
            typeof(VisEquipment).GetField("m_rightItemInstance", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(equipment, weapon);
            host.Tick(15);
            Assert.NotNull(weapon.transform.Find("LevelingSystem Fire Weapon"));
            Assert.Null(equipment.m_rightHand.Find("LevelingSystem Fire Fist"));
            Assert.Null(equipment.m_leftHand.Find("LevelingSystem Fire Fist"));
        }

        [Fact]
        public void RunicWingsFlyOnDoubleTapSpendingStaminaAndLandWithoutFallDamage()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            Learn(host, (SkillId.SkyWings, 1));
            var wings = player.GetComponent<SkyWingsController>();
            // A double tap takes off, shows a message and activates the wings visual under the
            // player's visual root.
            DoubleTapJump(host);
            Assert.True(wings.IsActive);
            Assert.Equal("Runic wings unfolded", player.m_lastMessage);
            Transform visual = player.m_visual.transform.Find("LevelingSystem Runic Sky Wings");
            Assert.True(visual.gameObject.activeSelf);
            // Each wing part has a submesh for each material, and both clasps face outward.
            foreach (MeshRenderer part in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                Mesh mesh = part.GetComponent<MeshFilter>().sharedMesh;
                Assert.Equal(part.sharedMaterials.Length, mesh.subMeshCount);
                if (part.name != "Golden Wing Clasp") continue;
                Vector3[] v = mesh.vertices;
                int[] t = mesh.triangles;
                Vector3 centre = (v[0] + v[1] + v[2] + v[3] + v[4]) / 5f;
                for (int i = 0; i < t.Length; i += 3)
                    Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), v[t[i]] + v[t[i + 1]] + v[t[i + 2]] - 3f * centre) > 0f);
            }
            // 8 to take off, then 3 a second; holding Jump climbs for 2 more a second.
            Assert.InRange(player.GetStamina(), 41.8f, 42f);
            host.Tick(50);
            Assert.InRange(player.GetStamina(), 38.8f, 39f);
            ZInput.SetButton("Jump", true);
            host.Tick(50);
            ZInput.SetButton("Jump", false);
            Assert.InRange(player.GetStamina(), 33.8f, 34f);
            Assert.True(player.transform.position.y > 4f);

            // Moving east turns the player east.
            player.m_moveDir = Vector3.right;
            host.Tick(50);
            Assert.InRange(player.transform.eulerAngles.y, 85f, 95f);
            player.m_moveDir = Vector3.zero;

            // Folded in the air, the fall that follows does no damage.
            DoubleTapJump(host);
            Assert.False(wings.IsActive);
            Assert.Equal("Runic wings folded", player.m_lastMessage);
            host.Tick(60);
            Assert.True(player.IsOnGround());
            Assert.Equal(25f, player.GetHealth());
            Assert.False(visual.gameObject.activeSelf);

            // Crouch descends, and touching the ground ends the flight.
            DoubleTapJump(host);
            host.Tick(40);
            Assert.True(wings.IsActive && player.transform.position.y > 0.5f);
            ZInput.SetButton("Crouch", true);
            host.Tick(50);
            ZInput.SetButton("Crouch", false);
            Assert.False(wings.IsActive);
            Assert.True(player.IsOnGround());
        }

        [Fact]
        public void RunicWingsNeedTheSkillAndStaminaAndEndWhenFlightMustEnd()
        {
            using var host = Plugin.Start();
            Player player = host.LocalPlayer;
            var wings = player.GetComponent<SkyWingsController>();
            // Without the skill learned, a double tap does nothing.
            DoubleTapJump(host);
            Assert.False(wings.IsActive);

            Learn(host, (SkillId.SkyWings, 1));
            // Spending 45 leaves too little for the 8-stamina take-off, and the refusal message
            // says so.
            player.UseStamina(45f);
            DoubleTapJump(host);
            Assert.False(wings.IsActive);
            Assert.Equal("Not enough stamina to take flight", player.m_lastMessage);

            // Three hundred frames let stamina regenerate before the next try.
            host.Tick(300);
            DoubleTapJump(host);
            Assert.True(wings.IsActive);
            // Swimming ends the flight within one tick.
            player.m_swimming = true;
            host.Tick();
            Assert.False(wings.IsActive);
            player.m_swimming = false;

            // Stamina runs out in flight.
            host.Tick(100);
            DoubleTapJump(host);
            // This leaves one point of stamina; within 25 frames the flight cost drains it and the
            // wings give out with their message.
            player.UseStamina(player.GetStamina() - 1f);
            host.Tick(25);
            Assert.False(wings.IsActive);
            Assert.Equal("Your wings can no longer carry you", player.m_lastMessage);

            // Another peer's flying player shows its wings here.
            Player other = host.SpawnPlayer("Other");
            // Owner 2 makes this a remote player; the synced flag alone has to make its wings
            // visual appear here.
            other.m_nview.GetZDO().SetOwner(2L);
            other.m_nview.GetZDO().Set("LevelingSystem.SkyWings.Active", true);
            host.Tick();
            Assert.NotNull(other.m_visual.transform.Find("LevelingSystem Runic Sky Wings"));
        }

        /// <summary>
        /// The living rig that drives this state needs wing art the plugin does not ship, so the
        /// state is ticked as the rig ticks it.
        /// </summary>
        [Fact]
        public void WingAnimationStateFoldsBackToHidden()
        {
            var state = new SkyWingAnimationState();
            // One hundred frames of 0.02 s, two seconds, with flying true, then one frame with it
            // false switches to Folding; fifty more frames, one second, reach Hidden.
            for (int frame = 0; frame < 100; ++frame) state.Tick(true, 8f, 0f, 0f, 0.02f);
            state.Tick(false, 0f, 0f, 0f, 0.02f);
            Assert.Equal(SkyWingFlightMode.Folding, state.Mode);
            for (int frame = 0; frame < 50; ++frame) state.Tick(false, 0f, 0f, 0f, 0.02f);
            Assert.Equal(SkyWingFlightMode.Hidden, state.Mode);
            Assert.False(state.Visible);
        }

        private static PlayerSkillProgression Learn(Host host, params (SkillId id, int ranks)[] ranks)
        {
            // Level 100 provides enough points for every rank request in these tests.
            host.Run("set_level me 100");
            var skills = host.LocalPlayer.GetComponent<PlayerSkillProgression>();
            foreach (var (id, count) in ranks)
            {
                // TryAddRanks returns how many ranks it added, so equality means none were
                // refused.
                Assert.Equal(count, skills.TryAddRanks(id, count));
            }
            return skills;
        }

        /// <summary>
        /// Health is read before and after Damage, so the result is the loss from this one hit,
        /// with the attacker set for any skill keyed on it.
        /// </summary>
        private static float Hit(Character target, Character attacker, HitData.DamageTypes damage)
        {
            float health = target.GetHealth();
            var hit = new HitData { m_damage = damage };
            hit.SetAttacker(attacker);
            target.Damage(hit);
            return health - target.GetHealth();
        }

        private static void DoubleTapJump(Host host)
        {
            // Down, up, down, up on four consecutive ticks gives the game two separate Jump
            // presses.
            foreach (bool down in new[] { true, false, true, false })
            {
                ZInput.SetButton("Jump", down);
                host.Tick();
            }
        }
    }
}
