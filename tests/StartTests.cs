/*
 * Verifies that starting the plugin registers the set_level and level_up commands, and that
 * spawned players and creatures each get their own progression components.
 */
using CharacterProgressionMod.Skills;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersCommandsAndEquipsSpawnedCharacters()
        {
            // The host is disposed when the test method returns.
            using var host = Plugin.Start();
            Assert.Contains("set_level", Terminal.commands.Keys);
            Assert.Contains("level_up", Terminal.commands.Keys);

            Player player = host.SpawnPlayer("Other");
            Assert.NotNull(player.GetComponent<PlayerLevelProgression>());
            Assert.NotNull(player.GetComponent<PlayerSkillProgression>());
            Assert.NotNull(player.GetComponent<RareSkillEffects>());
            Assert.NotNull(player.GetComponent<SkyWingsController>());
            Character creature = host.SpawnCreature("Boar");
            Assert.NotNull(creature.GetComponent<RewardExpOnDeath>());
            // The death-exp reward belongs on creatures, so a spawned player must not carry it.
            Assert.Null(player.GetComponent<RewardExpOnDeath>());
        }
    }
}
