/*
 * Console command that adds a positive number of levels to a connected player. It checks the
 * arguments and the caller's rights, finds the player through SetLevelCommand's lookup, and asks
 * the player's PlayerLevelProgression component to set the current level plus the amount.
 */
using Jotunn.Entities;

namespace CharacterProgressionMod.Commands
{
    public class LevelUpCommand : ConsoleCommand
    {
        public override string Name => "level_up";

        public override string Help =>
            "Adds progression levels to a connected player. Usage: level_up <playerName|me> <amount>";

        public override bool IsCheat => true;

        public override bool IsNetwork => true;

        public override bool OnlyServer => true;

        public override void Run(string[] args)
        {
            // The amount must parse as an integer of at least 1, so "0", "-2" or "abc" print the
            // usage text instead.
            if (
                args.Length < 2 || !int.TryParse(args[1], out int levelsToAdd) ||
                levelsToAdd < 1
            )
            {
                SetLevelCommand.Print(Help);
                return;
            }

            // With no ZNet instance, the permission check is skipped.
            if (
                ZNet.instance != null &&
                !ZNet.instance.IsServer() &&
                    !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                SetLevelCommand.Print(
                    "Only the server or host can change progression levels."
                );
                return;
            }

            Player player = SetLevelCommand.FindPlayer(args[0]);
            if (
                player == null ||
                    !player.TryGetComponent(out PlayerLevelProgression progression))
            {
                SetLevelCommand.Print(
                    "Player '" + args[0] + "' was not found on this peer."
                );
                return;
            }

            // The new level is derived from the level this peer currently sees; for example, level
            // 4 with amount 3 requests level 7.
            int level = progression.GetLevel() + levelsToAdd;
            progression.RequestSetLevel(level);
            SetLevelCommand.Print(
                "Requested level " + level +
                    " for " + player.GetPlayerName() + "."
            );
        }
    }
}
