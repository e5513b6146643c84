// Stand-in for Jotunn's CommandManager: only what the plugin calls, written from its use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            _commands.RemoveAll(each => each.Name == cmd.Name);
            _commands.Add(cmd);
            CreateVanillaCommand(cmd);
        }

        // Jotunn 2.29.2 knows one Terminal.ConsoleCommand constructor; a game whose constructor differs gets no command.
        private static Terminal.ConsoleCommand CreateVanillaCommand(ConsoleCommand command)
        {
            ConstructorInfo constructor = typeof(Terminal.ConsoleCommand).GetConstructor(new[]
            {
                typeof(string), typeof(string), typeof(Terminal.ConsoleEvent), typeof(bool), typeof(bool), typeof(bool),
                typeof(bool), typeof(bool), typeof(Terminal.ConsoleOptionsFetcher), typeof(bool), typeof(bool)
            });
            if (constructor == null)
            {
                Logger.LogWarning($"Could not register console command '{command.Name}': unknown Terminal.ConsoleCommand constructor.");
                return null;
            }

            Terminal.ConsoleEvent action = args => command.Run(args.Args.Skip(1).ToArray());
            Terminal.ConsoleOptionsFetcher options = () => command.CommandOptionList();
            return (Terminal.ConsoleCommand)constructor.Invoke(new object[]
            {
                command.Name, command.Help, action, command.IsCheat, command.IsNetwork, command.OnlyServer,
                command.IsSecret, false, options, false, false
            });
        }
    }
}
