/*
 * Builds RPC names from the plugin identifier: Generate("X") returns the Guid followed by "!X".
 */
using System;

namespace CharacterProgressionMod.Core
{
    public static class RpcId
    {
        private const string Prefix = PluginInfo.Guid + "!";

        public static string Generate(string rpcName)
        {
            return Prefix + rpcName;
        }
    }
}
