/*
 * Records the player who last commanded a tameable, both in a prefix on Tameable.Command and in a
 * postfix on RPC_Command, so SummonOwnerResolver can map the creature back to that player. The RPC
 * hook looks up the ZDOID in its second argument (__1) through ZNetScene. If that lookup finds no
 * Player, a null owner is passed on.
 */
using CharacterProgressionMod.Skills;
using HarmonyLib;

namespace CharacterProgressionMod.Patches
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Command))]
    internal static class SummonOwnerPatch
    {
        [HarmonyPrefix]
        private static void Command_Prefix(Tameable __instance, Humanoid __0)
        {
            // __0 is the commanding Humanoid; anything other than a Player is passed as null.
            SummonOwnerResolver.RememberOwner(__instance == null ? null : __instance.GetComponent<Character>(), __0 as Player);
        }
    }

    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class SummonOwnerRpcPatch
    {
        [HarmonyPostfix]
        private static void Command_Postfix(Tameable __instance, ZDOID __1)
        {
            if (__instance == null || ZNetScene.instance == null)
            {
                return;
            }

            var instance = ZNetScene.instance.FindInstance(__1);
            Player player = instance == null ? null : instance.GetComponent<Player>();
            SummonOwnerResolver.RememberOwner(__instance.GetComponent<Character>(), player);
        }
    }
}
