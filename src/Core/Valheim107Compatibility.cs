/*
 * Installs, at most once, Harmony patches that bridge Jotunn 2.29.2 to a game build with a
 * different PieceTable and console command API. It acts only for that exact Jotunn version and
 * when PieceTable's category fields have the expected types. It then replaces Jotunn's prefix and
 * postfix on PieceTable.UpdateAvailable with its own and adds a postfix to Jotunn's
 * CreateVanillaCommand. The prefix pads category lists to Jotunn's category count, and the postfix
 * resizes selection arrays and moves All-category pieces first. The command postfix builds a
 * Terminal.ConsoleCommand by reflection when Jotunn produced none. The patch methods rely on the
 * static field and delegate that Apply sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CharacterProgressionMod.Core
{
    internal static class Valheim107Compatibility
    {
        private static readonly Harmony Harmony = new Harmony(
            PluginInfo.Guid + ".valheim107"
        );
        /// <summary>
        /// Bound in Apply to Jotunn's MaxCategory method.
        /// </summary>
        private static Func<int> _categoryCount;
        private static FieldInfo _categories;
        private static bool _applied;

        internal static void Apply(ManualLogSource log)
        {
            // Repeated calls and any other Jotunn version leave everything unpatched.
            if (
                _applied || typeof(PieceManager).Assembly.GetName().Version != new Version(2, 29, 2, 0)
            )
            {
                return;
            }

            _categories = AccessTools.Field(
                typeof(PieceTable),
                "m_availablePiecesByCategory"
            );
            // Field types that differ from the expected ones make Apply return quietly, without
            // the exception thrown for missing methods below.
            if (
                _categories?.FieldType != typeof(List<List<Piece>>) ||
                AccessTools.Field(typeof(PieceTable), "m_availablePieces")?.FieldType !=
                typeof(HashSet<Piece>)
            )
            {
                return;
            }

            // Reading each Instance property makes sure the manager objects exist before their
            // patches and methods are used below.
            _ = PieceManager.Instance;
            _ = CommandManager.Instance;
            Type patches = typeof(PieceManager).GetNestedType(
                "Patches",
                BindingFlags.NonPublic
            );
            MethodInfo prepare = AccessTools.Method(
                patches,
                "PieceTable_UpdateAvailable_Prefix"
            );
            MethodInfo finish = AccessTools.Method(
                patches,
                "PieceTable_UpdateAvailable_Postfix"
            );
            MethodInfo original = AccessTools.Method(typeof(PieceTable), "UpdateAvailable");
            MethodInfo maxCategory = AccessTools.Method(typeof(PieceManager), "MaxCategory");
            MethodInfo createCommand = AccessTools.Method(
                typeof(CommandManager),
                "CreateVanillaCommand"
            );
            if (
                prepare == null || finish == null || original == null ||
                maxCategory == null || createCommand == null
            )
            {
                // Thrown before any unpatching, so a missing method leaves Jotunn's patches
                // unchanged.
                throw new MissingMethodException(
                    "Unsupported Jotunn 2.29.2 API; compatibility bridge cannot be installed."
                );
            }

            _categoryCount = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), maxCategory);
            // Jotunn's own prefix and postfix are removed so only the replacements below run on
            // UpdateAvailable.
            Harmony.Unpatch(original, prepare);
            Harmony.Unpatch(original, finish);
            Harmony.Patch(
                original,
                prefix: new HarmonyMethod(typeof(Valheim107Compatibility), nameof(PrepareCategories)),
                postfix: new HarmonyMethod(typeof(Valheim107Compatibility), nameof(FinishCategories))
            );
            Harmony.Patch(
                createCommand,
                postfix: new HarmonyMethod(typeof(Valheim107Compatibility), nameof(CreateCommand))
            );

            // Set only after both patches are installed.
            _applied = true;
            log.LogInfo(
                "Valheim 1.0.7 compatibility active: " +
                "Jotunn piece categories and console commands."
            );
        }

        /// <summary>
        /// Runs before UpdateAvailable and leaves an empty list untouched. Otherwise it appends
        /// empty lists up to MaxCategory; for example, 5 lists and a count of 8 gain three empty
        /// ones.
        /// </summary>
        private static void PrepareCategories(PieceTable __instance)
        {
            var availableCategories =
                (List<List<Piece>>)_categories.GetValue(__instance);
            if (availableCategories.Count == 0)
            {
                return;
            }

            int categoryCount = _categoryCount();
            while (availableCategories.Count < categoryCount)
            {
                availableCategories.Add(new List<Piece>());
            }
        }

        private static void FinishCategories(PieceTable __instance)
        {
            // The selection arrays are resized to the number of category lists, so each category
            // index has a slot.
            var availableCategories =
                (List<List<Piece>>)_categories.GetValue(__instance);
            Array.Resize(ref __instance.m_selectedPiece, availableCategories.Count);
            Array.Resize(ref __instance.m_lastSelectedPiece, availableCategories.Count);

            // Pieces in category All are moved to the front of each category list, keeping their
            // order in m_pieces.
            var pieces = __instance.m_pieces
                .Where(prefab => (bool)prefab)
                .Select(prefab => prefab.GetComponent<Piece>())
                .Where(piece => (bool)piece && piece.m_category == Piece.PieceCategory.All)
                .Distinct()
                .ToArray();
            foreach (var availablePieces in availableCategories)
            {
                // For example, a list [a, X, b, Y] where m_pieces holds Y before X becomes [Y, X,
                // a, b]. Pieces absent from a list don't advance the insert position.
                int insertIndex = 0;
                foreach (Piece piece in pieces)
                {
                    if (availablePieces.Remove(piece))
                    {
                        availablePieces.Insert(insertIndex++, piece);
                    }
                }
            }
        }

        /// <summary>
        /// Jotunn's result is kept when it has one. Otherwise the command is created through the
        /// constructor that the game has, each parameter filled from the Jotunn command by its name
        /// or type, and the rest left at their defaults.
        /// </summary>
        private static void CreateCommand(ConsoleCommand __0, ref Terminal.ConsoleCommand __result)
        {
            // __0 is the first argument of CreateVanillaCommand. A result Jotunn already built, or
            // a null command, is left as is.
            if (__result != null || __0 == null)
            {
                return;
            }

            ConsoleCommand command = __0;
            // If no constructor has three or more parameters, __result stays null.
            ConstructorInfo constructor = typeof(Terminal.ConsoleCommand).GetConstructors()
                .FirstOrDefault(candidate => candidate.GetParameters().Length >= 3);
            if (constructor == null)
            {
                return;
            }

            object[] arguments = constructor.GetParameters()
                .Select(parameter => CommandArgument(parameter, command))
                .ToArray();
            // The arguments come from CommandArgument, one per constructor parameter in declared
            // order.
            __result = (Terminal.ConsoleCommand)constructor.Invoke(arguments);
        }

        private static object CommandArgument(ParameterInfo parameter, ConsoleCommand command)
        {
            // The console passes the whole line; Jotunn commands take the words after the name.
            string[] Words(Terminal.ConsoleEventArgs args) => args.Args.Skip(1).ToArray();
            // A parameter name match wins before any type check below.
            switch (parameter.Name)
            {
                case "command": return command.Name;
                case "description": return command.Help;
                case "isCheat": return command.IsCheat;
                case "isNetwork": return command.IsNetwork;
                case "onlyServer": return command.OnlyServer;
                case "isSecret": return command.IsSecret;
                case "onlyAdmin": return command.OnlyAdmin;
            }

            if (parameter.ParameterType == typeof(Terminal.ConsoleEventFailable))
            {
                // The wrapper reports success whatever Run does.
                return new Terminal.ConsoleEventFailable(args =>
                {
                    command.Run(Words(args));
                    return true;
                });
            }

            if (parameter.ParameterType == typeof(Terminal.ConsoleEvent))
            {
                return new Terminal.ConsoleEvent(args => command.Run(Words(args)));
            }

            if (parameter.ParameterType == typeof(Terminal.ConsoleOptionsFetcher))
            {
                return new Terminal.ConsoleOptionsFetcher(command.CommandOptionList);
            }

            // An unmatched parameter takes its declared default, else the zero value of a value
            // type, else null; an unknown bool without a default gets false.
            return parameter.HasDefaultValue
                ? parameter.DefaultValue
                : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
        }
    }
}
