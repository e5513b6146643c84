// Stand-in for Jotunn's NetworkManager and SynchronizationManager: only what the plugin calls, written from its use.
// One process plays one role at a time: a package is sent to the role opposite the sender's (a server sends to
// clients, anyone else to the server) and is delivered on a later frame, once ZNet.instance exists and plays that role.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        private static NetworkManager _instance;
        private readonly Dictionary<string, CustomRPC> _rpcs = new Dictionary<string, CustomRPC>();
        private readonly List<Pending> _pending = new List<Pending>();

        private NetworkManager() => ManagerRunner.Frame += Deliver;

        public static NetworkManager Instance => _instance ?? (_instance = new NetworkManager());

        // A later registration under the same name takes over the name's packages.
        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            EnsureRunner();
            return _rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);
        }

        internal void Send(CustomRPC rpc, ZPackage package)
        {
            ZNet network = ZNet.instance;
            if (network == null)
            {
                Logger.LogWarning($"RPC '{rpc.Name}' was not sent: no network is running.");
                return;
            }

            EnsureRunner();
            _pending.Add(new Pending
            {
                Rpc = rpc.Name, ToServer = !network.IsServer(), Sender = network.GetUID(),
                Data = (byte[])package.GetArray().Clone(), Frame = Time.frameCount
            });
        }

        // Packages still in flight when the host reset its world are lost with it.
        private void EnsureRunner()
        {
            if (ManagerRunner.Ensure()) _pending.Clear();
        }

        private void Deliver()
        {
            ZNet network = ZNet.instance;
            if (network == null) return;
            bool server = network.IsServer();
            foreach (Pending package in _pending.Where(p => p.ToServer == server && p.Frame < Time.frameCount).ToList())
            {
                _pending.Remove(package);
                if (!_rpcs.TryGetValue(package.Rpc, out CustomRPC rpc)) continue;
                CustomRPC.CoroutineHandler handler = server ? rpc.OnServerReceive : rpc.OnClientReceive;
                try
                {
                    RunToEnd(handler?.Invoke(package.Sender, new ZPackage(package.Data)));
                }
                catch (Exception exception)
                {
                    Logger.LogError($"RPC '{rpc.Name}' handler failed: {exception}");
                }
            }
        }

        private static void RunToEnd(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
            {
                if (routine.Current is IEnumerator nested) RunToEnd(nested);
            }
        }

        private sealed class Pending
        {
            public string Rpc;
            public bool ToServer;
            public long Sender;
            public byte[] Data;
            public int Frame;
        }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        private readonly List<KeyValuePair<CustomRPC, Func<ZPackage>>> _initial = new List<KeyValuePair<CustomRPC, Func<ZPackage>>>();

        private SynchronizationManager()
        {
            new Harmony(Main.ModGuid + ".SynchronizationManager").Patch(
                AccessTools.Method(typeof(ZNet), nameof(ZNet.AddPeer)),
                postfix: new HarmonyMethod(typeof(SynchronizationManager), nameof(ZNet_AddPeer_Postfix)));
        }

        public static SynchronizationManager Instance => _instance ?? (_instance = new SynchronizationManager());

        // A later registration for the same RPC name replaces the earlier one.
        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> packageCreator)
        {
            _initial.RemoveAll(each => each.Key.Name == rpc.Name);
            _initial.Add(new KeyValuePair<CustomRPC, Func<ZPackage>>(rpc, packageCreator));
        }

        private static void ZNet_AddPeer_Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer()) return;
            foreach (var sync in _instance._initial)
            {
                try
                {
                    sync.Key.SendPackage(peer.m_uid, sync.Value());
                }
                catch (Exception exception)
                {
                    Logger.LogError($"Initial synchronization '{sync.Key.Name}' failed: {exception.Message}");
                }
            }
        }
    }
}
