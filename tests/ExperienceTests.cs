// Experience sources: creature kills, chop and pickaxe hits, picking and harvesting, and the table files that set
// what each gives.
using System.IO;
using BepInEx;
using CharacterProgressionMod.Skills;
using UnityEngine;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class ExperienceTests
    {
        [Fact]
        public void KillingAListedCreatureGivesItsXpToANearbyPlayer()
        {
            using var host = Plugin.Start();
            Kill(host, "Boar");
            // A 1-star boar gives its table value of 5.
            Assert.Equal(5, host.LocalPlayer.GetComponent<PlayerLevelProgression>().GetExperience());
        }

        [Fact]
        public void KillXpFollowsStarsRadiusLifeTableAndWisdom()
        {
            using var host = Plugin.Start();
            var level = host.LocalPlayer.GetComponent<PlayerLevelProgression>();
            var skills = host.LocalPlayer.GetComponent<PlayerSkillProgression>();
            // The boar dies at the origin. A player at exactly 50 units still gets a share and one
            // at 50.5 does not, which places the cutoff between the two.
            Player edge = host.SpawnPlayer("Edge", new Vector3(50f, 0f, 0f));
            Player far = host.SpawnPlayer("Far", new Vector3(50.5f, 0f, 0f));
            Player dead = host.SpawnPlayer("Dead");
            host.Tick();
            // This player is killed first; the assert below shows that dead players get no kill
            // experience.
            dead.Damage(new HitData { m_damage = { m_damage = 1000f } });

            Kill(host, "Boar", 3);
            // A 3-star boar has two stars above the first: 5 × (1 + 0.5 × 2) = 10.
            Assert.Equal(10, level.GetExperience());
            Assert.Equal(10, edge.GetComponent<PlayerLevelProgression>().GetExperience());
            Assert.Equal(0, far.GetComponent<PlayerLevelProgression>().GetExperience());
            Assert.Equal(0, dead.GetComponent<PlayerLevelProgression>().GetExperience());
            Kill(host, "Rabbit");
            // Rabbit has no table entry, so it gives nothing.
            Assert.Equal(10, level.GetExperience());

            // 10 + 80 × 1.5 crosses the first step of 100.
            Kill(host, "Troll", 2);
            Assert.Equal(2, level.GetLevel());
            Assert.Equal(30, level.GetExperience());
            // Level 2 with the default of 1 point per level gives 2 points.
            Assert.Equal(2, skills.GetAvailablePoints());

            // Two ranks of Wisdom: 80 × 1.04 = 83.
            Assert.Equal(2, skills.TryAddRanks(SkillId.ExperienceGain, 2));
            Kill(host, "Troll");
            // 30 + 83 = 113, and the step from level 2 costs 110, leaving level 3 with 3.
            Assert.Equal(113 - 110, level.GetExperience());
            Assert.Equal(3, level.GetLevel());

            // However small the star share, a listed creature gives at least 1.
            CharacterProgressionMod.Core.PluginRuntime.Config.CreatureLevelXpBonusPerStar.Value = -0.95f;
            Kill(host, "Boar", 2);
            // 5 × (1 − 0.95) × 1.04 is 0.26, raised to the minimum of 1.
            Assert.Equal(3 + 1, level.GetExperience());
        }

        [Fact]
        public void KillXpForAPlayerOfAnotherPeerReachesItsOwner()
        {
            using var host = Plugin.Start();
            Player other = host.SpawnPlayer("Other");
            // Owner 2 makes this a player of another peer; the experience still lands on it.
            other.m_nview.GetZDO().SetOwner(2L);
            Kill(host, "Troll", 2);
            Assert.Equal(2, other.GetComponent<PlayerLevelProgression>().GetLevel());
            // 80 × 1.5 = 120 crosses the 100 step, leaving level 2 with 20, which is stored as
            // text in the player's custom data.
            Assert.Equal("20", other.m_customData["Lorrerel!Experience"]);
        }

        [Fact]
        public void ChopAndPickaxeHitsGiveTableXpAndSkillDamage()
        {
            using var host = Plugin.Start();
            var skills = host.LocalPlayer.GetComponent<PlayerSkillProgression>();
            // Level 10 gives enough points for the six ranks below.
            host.Run("set_level me 10");
            skills.TryAddRanks(SkillId.Woodcutting, 2);
            skills.TryAddRanks(SkillId.Mining, 4);

            var tree = new GameObject("Oak1(Clone)").AddComponent<TreeBase>();
            tree.Damage(Hit(host, chop: 10f));
            // Two Woodcutting ranks raise the chop from 10 to 11, and four Mining ranks raise the
            // pickaxe hit from 10 to 12, which is 5% a rank. The "(Clone)" suffix of a spawned
            // prefab still matches its table entry.
            Assert.Equal(100f - 11f, tree.m_health, 3);
            var rock = new GameObject("rock4_copper(Clone)").AddComponent<MineRock5>();
            rock.Damage(Hit(host, pickaxe: 10f));
            Assert.Equal(100f - 12f, rock.m_health, 3);
            // The oak's table value, then the copper rock's.
            Assert.Equal(6 + 4, host.LocalPlayer.GetComponent<PlayerLevelProgression>().GetExperience());
        }

        [Fact]
        public void EveryTreeAndRockKindCountsAndALowToolTierGivesNothing()
        {
            using var host = Plugin.Start();
            var level = host.LocalPlayer.GetComponent<PlayerLevelProgression>();
            new GameObject("Birch_log(Clone)").AddComponent<TreeLog>().Damage(Hit(host, chop: 10f));
            Assert.Equal(1, level.GetExperience());
            new GameObject("rock1(Clone)").AddComponent<MineRock>().Damage(Hit(host, pickaxe: 10f));
            Assert.Equal(2, level.GetExperience());
            // A Destructible counts by its name: a tin rock hit with a pickaxe gives 4, and a
            // small beech hit with an axe gives 2.
            new GameObject("MineRock_Tin").AddComponent<Destructible>().Damage(Hit(host, pickaxe: 10f));
            Assert.Equal(6, level.GetExperience());
            new GameObject("Beech_small1").AddComponent<Destructible>().Damage(Hit(host, chop: 10f));
            Assert.Equal(8, level.GetExperience());

            var tree = new GameObject("Oak1").AddComponent<TreeBase>();
            tree.m_minToolTier = 2;
            // The hit's tool tier of 1 is below 2, so the hit leaves health unchanged and gives no
            // experience.
            tree.Damage(Hit(host, chop: 10f));
            var rock = new GameObject("silver").AddComponent<MineRock5>();
            rock.m_minToolTier = 2;
            rock.Damage(Hit(host, pickaxe: 10f));
            Assert.Equal(8, level.GetExperience());
            Assert.Equal(100f, tree.m_health);
            Assert.Equal(100f, rock.m_health);
        }

        [Fact]
        public void PickingOnceAndHarvestingHoneyGivePickableXp()
        {
            using var host = Plugin.Start();
            var level = host.LocalPlayer.GetComponent<PlayerLevelProgression>();
            var pickable = new GameObject("Pickable_Mushroom_yellow(Clone)").AddComponent<Pickable>();
            Assert.True(pickable.Interact(host.LocalPlayer, false, false));
            // A picked plant refuses a second pick, so experience comes only once, 2 in total.
            Assert.False(pickable.Interact(host.LocalPlayer, false, false));
            Assert.Equal(2, level.GetExperience());

            var hive = new GameObject("Beehive(Clone)");
            hive.AddComponent<ZNetView>().GetZDO().Set("level", 3);
            Assert.True(hive.AddComponent<Beehive>().Interact(host.LocalPlayer, false, false));
            // Three honey at 5 each, added to the earlier 2.
            Assert.Equal(2 + 5 * 3, level.GetExperience());
        }

        [Fact]
        public void TableFileInTheConfigFolderChangesXpAtTheNextStart()
        {
            Plugin.Start().Dispose();
            string folder = Path.Combine(Paths.ConfigPath, "LevelingSystem");
            Directory.CreateDirectory(folder);
            // A group maps Piglet onto Boar's value. Troll is absent, so the file's table stands
            // alone and Troll gives nothing.
            File.WriteAllText(Path.Combine(folder, "creature_experience.json"), "{\"Entries\":{\"Boar\":40},\"Groups\":{\"Piglet\":\"Boar\"}}");
            using var host = Plugin.Start(keepConfig: true);
            // The folder is deleted right after the start, so the values below come from what was
            // read at that start.
            Directory.Delete(folder, true);
            var level = host.LocalPlayer.GetComponent<PlayerLevelProgression>();

            Kill(host, "Boar");
            Assert.Equal(40, level.GetExperience());
            Kill(host, "Piglet");
            Assert.Equal(80, level.GetExperience());
            Kill(host, "Troll");
            Assert.Equal(80, level.GetExperience());
        }

        private static void Kill(Example.Host host, string prefab, int level = 1)
        {
            Character creature = host.SpawnCreature(prefab, Vector3.zero, level);
            host.Tick();
            // 1000 damage is lethal for every creature used in these tests.
            creature.Damage(new HitData { m_damage = { m_damage = 1000f } });
            host.Tick();
        }

        private static HitData Hit(Example.Host host, float chop = 0f, float pickaxe = 0f)
        {
            // Tool tier 1 passes the default minimum of 0. The local player is the attacker, so it
            // receives the experience.
            var hit = new HitData { m_damage = { m_chop = chop, m_pickaxe = pickaxe }, m_toolTier = 1 };
            hit.SetAttacker(host.LocalPlayer);
            return hit;
        }
    }
}
