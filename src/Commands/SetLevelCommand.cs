/*
 * Console command that sets a player's progression level to an absolute value of at least 1. It
 * rejects callers that are neither server nor admin or host while a network exists, resolves the
 * player by name or "me", and hands the level to PlayerLevelProgression.RequestSetLevel. Its
 * static FindPlayer and Print helpers are shared with LevelUpCommand.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;

namespace CharacterProgressionMod.Commands
{
    public class SetLevelCommand : ConsoleCommand
    {
        public override string Name => "set_level";

        public override string Help =>
            "Sets a connected player's progression level. Usage: set_level <playerName|me> <level>";

        public override bool IsCheat => true;

        public override bool IsNetwork => true;

        public override bool OnlyServer => true;

        public override void Run(string[] args)
        {
            // The level must parse as an integer of at least 1; anything else prints the usage
            // text.
            if (
                args.Length < 2 ||
                !int.TryParse(args[1], out int level) ||
                level < 1
            )
            {
                Print(Help);
                return;
            }

            if (
                ZNet.instance != null &&
                    !ZNet.instance.IsServer() &&
                    !ZNet.instance.LocalPlayerIsAdminOrHost()
            )
            {
                Print("Only the server or host can change progression levels.");
                return;
            }

            // The target needs both a Player and a PlayerLevelProgression component; otherwise a
            // not-found message is printed.
            Player player = FindPlayer(args[0]);
            if (
                player == null ||
                !player.TryGetComponent(out PlayerLevelProgression progression)
            )
            {
                Print("Player '" + args[0] + "' was not found on this peer.");
                return;
            }

            progression.RequestSetLevel(level);
            Print(
                "Requested level " + level + " for " +
                    player.GetPlayerName() + "."
            );
        }

        /// <summary>
        /// "me", in any letter case, returns the local player. Any other name returns the first
        /// player whose name matches ignoring case, or null if none does.
        /// </summary>
        internal static Player FindPlayer(string name)
        {
            if (name.Equals("me", StringComparison.OrdinalIgnoreCase))
            {
                return Player.m_localPlayer;
            }

            return Player.GetAllPlayers()
                .FirstOrDefault(
                    player => player != null &&
                        player.GetPlayerName().Equals(
                            name,
                            StringComparison.OrdinalIgnoreCase
                        )
                );
        }

        /// <summary>
        /// When no console instance exists, the message is dropped.
        /// </summary>
        internal static void Print(string message)
        {
            Console.instance?.Print(message);
        }
    }
}
