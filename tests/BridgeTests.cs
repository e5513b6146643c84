/*
 * Checks what the plugin does at start and at dispose. It warns when the legacy plugin is loaded
 * too, and a disposed host no longer adds kill rewards or follows table settings. A compatibility
 * bridge registers the level commands and sizes and fills the hammer's piece lists for categories
 * added at run time. Logged captures everything written to the console while a start runs, so the
 * tests can assert on log lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using CharacterProgressionMod.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void StartWarnsOfTheLegacyPluginAndDestroyUndoesPatchesAndSync()
        {
            // The chainloader has loaded the legacy plugin before this one.
            Chainloader.PluginInfos["dk.tordaro.LevelingSystem"] = new BepInEx.PluginInfo();
            string log;
            Example.Host host;
            try
            {
                log = Logged(() => Plugin.Start(), out host);
            }
            finally
            {
                // PluginInfos is static and shared by every test in the process, so the fake entry
                // is removed even if Start throws.
                Chainloader.PluginInfos.Remove("dk.tordaro.LevelingSystem");
            }

            using (host)
            {
                Assert.Contains("Legacy LevelingSystem_Fixed is also installed", log);
                // The private sync object is read before disposal so it can be driven by hand
                // afterwards.
                var sync = (ProgressionTableSync)host.Plugin.GetType()
                    .GetField("_tableSync", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Plugin);
                // The host is disposed inside the using block, so its Dispose runs twice; this
                // test would fail if a second call threw.
                host.Dispose();
                // A boar spawned after disposal carries no RewardExpOnDeath, which shows that the
                // patch attaching it is gone.
                Assert.Null(host.SpawnCreature("Boar").GetComponent<RewardExpOnDeath>());
                PluginRuntime.Config.MaxLevel.Value = 50;
                // The config now says 50 but the table keeps its maximum of 100, so a disposed
                // sync no longer reacts to its settings.
                sync.Update();
                Assert.Equal(100, PluginRuntime.Resources.LevelExperienceTable.MaxLevel);
            }
        }

        [Fact]
        public void BridgeOrdersPieceCategoriesAndCreatesConsoleCommands()
        {
            // The game loads the plugin once a process; the bridge is undone so this start applies it.
            new Harmony(Core.PluginInfo.Guid + ".valheim107").UnpatchSelf();
            // Resetting the static _applied flag, together with the unpatch above, makes Start
            // apply the bridge again and log its line.
            typeof(Valheim107Compatibility).GetField("_applied", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // The command table is emptied so that the set_level assertion proves this start
            // registered it.
            Terminal.commands.Clear();
            string log = Logged(() => Plugin.Start(), out var host);
            using (host)
            {
                Assert.Contains("Valheim 1.0.7 compatibility active", log);
                host.Run("level_up me 2");
                // Level 1 plus two from level_up gives 3.
                Assert.Equal(3, host.LocalPlayer.GetComponent<PlayerLevelProgression>().GetLevel());
                Assert.Contains("set_level", Terminal.commands.Keys);

                Piece.PieceCategory custom = PieceManager.Instance.AddPieceCategory("Tests");
                var table = new GameObject("Hammer").AddComponent<PieceTable>();
                Piece Add(Piece.PieceCategory category)
                {
                    var prefab = new GameObject(category.ToString());
                    table.m_pieces.Add(prefab);
                    Piece piece = prefab.AddComponent<Piece>();
                    piece.m_category = category;
                    return piece;
                }

                Piece misc = Add(Piece.PieceCategory.Misc), everywhere = Add(Piece.PieceCategory.All), own = Add(custom);
                // The game fills the lists on its first update; the next one has the custom categories.
                table.UpdateAvailable(new HashSet<string>(), host.LocalPlayer, false, true);
                table.UpdateAvailable(new HashSet<string>(), host.LocalPlayer, false, true);
                // There is one list for every category from 0 through the custom one. The stub's
                // own arrays are sized to Max, so the larger m_selectedPiece shows that the bridge
                // grew it.
                Assert.Equal((int)custom + 1, table.m_availablePiecesByCategory.Count);
                Assert.Equal((int)custom + 1, table.m_selectedPiece.Length);
                // The stub's loop alone would put misc first, because it is first in m_pieces. The
                // expected order, with the All piece ahead, is what the bridge produces.
                Assert.Equal(new[] { everywhere, misc }, table.m_availablePiecesByCategory[0]);
                Assert.Equal(new[] { everywhere, own }, table.m_availablePiecesByCategory[(int)custom]);
            }
        }

        /// <summary>
        /// Swaps the console writer for a StringWriter during start and restores it in finally,
        /// even if start throws. The host comes back through the out parameter and the text as the
        /// return value.
        /// </summary>
        private static string Logged(System.Func<Example.Host> start, out Example.Host host)
        {
            TextWriter console = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                host = start();
            }
            finally
            {
                System.Console.SetOut(console);
            }

            return log.ToString();
        }
    }
}
