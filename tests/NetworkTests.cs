using System.Reflection;
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Example;
using Jotunn.Entities;
using UnityEngine;
using Xunit;

namespace CharacterProgressionMod.Tests
{
    public class NetworkTests
    {
        // One process plays the server (uid 1, or 3 for another peer) and then the client (uid 2).
        [Fact]
        public void ClientTakesTheServersTablesAndRefusesOthers()
        {
            using var host = Plugin.Start();
            try
            {
                Play(host, 1L, true, 50).AddPeer(new ZNetPeer(2L, false));
                Play(host, 2L, false, 100);
                Assert.Equal(100, MaxLevel());
                host.Tick();
                Assert.Equal(50, MaxLevel());

                // A later change on the server is pushed to its clients.
                Play(host, 1L, true, 50).AddPeer(new ZNetPeer(2L, false));
                PluginRuntime.Config.MaxLevel.Value = 60;
                host.Tick();
                Play(host, 2L, false, 100);
                host.Tick();
                Assert.Equal(60, MaxLevel());
                Assert.Equal(60, host.LocalPlayer.GetComponent<PlayerLevelProgression>().LevelExperienceTable.MaxLevel);

                // Leaving the server restores the local tables.
                Object.DestroyImmediate(ZNet.instance.gameObject);
                host.Tick();
                Assert.Equal(100, MaxLevel());

                // Malformed packages from the server and tables from another peer are refused.
                Play(host, 1L, true, 70);
                var sync = host.Plugin.GetType().GetField("_tableSync", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Plugin);
                var rpc = (CustomRPC)typeof(ProgressionTableSync).GetField("_rpc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sync);
                foreach (string json in new[] { "not json", "{\"Levels\":[5,0],\"Entries\":[{},{},{},{}],\"Groups\":[{},{},{},{}]}" })
                {
                    var package = new ZPackage();
                    package.Write(json);
                    rpc.SendPackage(2L, package);
                }
                Play(host, 3L, true, 80).AddPeer(new ZNetPeer(2L, false));
                Play(host, 2L, false, 100);
                host.Tick();
                Assert.Equal(100, MaxLevel());
            }
            finally
            {
                ZDOMan.s_sessionID = 1L;
            }
        }

        private static int MaxLevel() => PluginRuntime.Resources.LevelExperienceTable.MaxLevel;

        // Leaves any network, builds this peer's own tables from its MaxLevel in a local game, then
        // starts as the server or as a client of server 1.
        private static ZNet Play(Host host, long uid, bool server, int maxLevel)
        {
            if (ZNet.instance != null) Object.DestroyImmediate(ZNet.instance.gameObject);
            ZDOMan.s_sessionID = uid;
            PluginRuntime.Config.MaxLevel.Value = maxLevel;
            host.Tick();
            ZNet network = new GameObject("ZNet").AddComponent<ZNet>();
            network.m_isServer = server;
            if (!server) network.AddPeer(new ZNetPeer(1L, true));
            return network;
        }
    }
}
