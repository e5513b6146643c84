// Stand-in for Jotunn 2.29.2's PieceManager: custom piece categories and its own PieceTable.UpdateAvailable
// patches, which handle the categories the way the game did before 1.0.7 (see src/Core/Valheim107Compatibility.cs).
using System.Collections.Generic;
using HarmonyLib;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        private static readonly Dictionary<string, Piece.PieceCategory> Categories = new Dictionary<string, Piece.PieceCategory>();

        private PieceManager()
        {
            var original = AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable));
            new Harmony(Main.ModGuid + ".PieceManager").Patch(original,
                prefix: new HarmonyMethod(typeof(Patches), nameof(Patches.PieceTable_UpdateAvailable_Prefix)),
                postfix: new HarmonyMethod(typeof(Patches), nameof(Patches.PieceTable_UpdateAvailable_Postfix)));
        }

        public static PieceManager Instance => _instance ?? (_instance = new PieceManager());

        // Custom categories are numbered on from the game's Max (its All is 100 and is not a category list).
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!Categories.TryGetValue(name, out Piece.PieceCategory category))
            {
                Categories[name] = category = Piece.PieceCategory.Max + Categories.Count;
            }

            return category;
        }

        private static int MaxCategory() => (int)Piece.PieceCategory.Max + Categories.Count;

        private static class Patches
        {
            // The old way: every table, even an empty one, gets one list per known category.
            internal static void PieceTable_UpdateAvailable_Prefix(PieceTable __instance)
            {
                while (__instance.m_availablePiecesByCategory.Count < MaxCategory())
                {
                    __instance.m_availablePiecesByCategory.Add(new List<Piece>());
                }
            }

            // The old way left the filled lists as the game made them.
            internal static void PieceTable_UpdateAvailable_Postfix(PieceTable __instance)
            {
            }
        }
    }
}
