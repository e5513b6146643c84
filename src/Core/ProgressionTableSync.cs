/*
 * Keeps the level experience table and four resource XP tables in step between server and clients.
 * On construction it captures the local tables and registers an RPC: packages arriving at the
 * server are ignored, and packages arriving at clients are validated and applied. It also
 * registers initial synchronization so joining peers receive a snapshot. Config changes set a
 * dirty flag that Update turns into a rebuild on the server or offline, followed by a broadcast to
 * all peers. Once the network is gone, the captured local tables are restored; Dispose removes the
 * config handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Newtonsoft.Json;

namespace CharacterProgressionMod.Core
{
    internal sealed class ProgressionTableSync : IDisposable
    {
        private readonly ModResources _resources;
        private readonly Jotunn.Entities.CustomRPC _rpc;
        private readonly PluginConfig _config;
        private readonly TableSnapshot _localTables;
        /// <summary>
        /// Set by config changes; cleared by Update before rebuilding, or when a server snapshot is
        /// applied.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// True while tables come from the server, so Update knows to restore _localTables once
        /// ZNet is gone.
        /// </summary>
        private bool _usingServerTables;

        public ProgressionTableSync(PluginConfig config, ModResources resources)
        {
            _resources = resources;
            _config = config;
            // Taken before the RPC exists, so it holds this instance's own tables from before any
            // server package.
            _localTables = Capture();
            // The first handler receives on the server, the second on clients.
            _rpc = NetworkManager.Instance.AddRPC(
                "ProgressionTables",
                IgnoreClientPackage,
                ReceiveServerPackage
            );
            // CreatePackage builds the snapshot sent to a peer when it connects.
            SynchronizationManager.Instance.AddInitialSynchronization(
                _rpc,
                CreatePackage
            );

            config.UseOriginalExperienceTable.SettingChanged += OnSettingChanged;
            config.MaxLevel.SettingChanged += OnSettingChanged;
            config.InitialMaxExperience.SettingChanged += OnSettingChanged;
            config.MaxExperienceModifierFormula.SettingChanged += OnSettingChanged;
        }

        private void OnSettingChanged(object sender, EventArgs args)
        {
            _dirty = true;
        }

        public void Update()
        {
            var network = ZNet.instance;
            // After leaving a server, the local tables come back, and dirty forces a rebuild from
            // the local config in the same call.
            if (_usingServerTables && network == null)
            {
                Apply(_localTables);
                _usingServerTables = false;
                _dirty = true;
            }

            // Clients never rebuild; on a client the flag stays set until a server package clears
            // it.
            if (!_dirty || (network != null && !network.IsServer()))
            {
                return;
            }

            // Cleared before the rebuild, so a failing rebuild is logged once and not retried
            // until another setting changes.
            _dirty = false;
            try
            {
                _resources.RebuildLevelExperienceTable();
                if (network != null)
                {
                    // Offline, only the local rebuild happens.
                    _rpc.SendPackage(network.GetPeers(), CreatePackage());
                }
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogError(
                    "Could not rebuild progression table: " + exception.Message
                );
            }
        }

        private ZPackage CreatePackage()
        {
            // Initial sync can call this before Update has run, so a pending rebuild is done
            // first. The flag stays set, so Update still rebuilds and broadcasts.
            if (_dirty && (ZNet.instance == null || ZNet.instance.IsServer()))
            {
                _resources.RebuildLevelExperienceTable();
            }

            var package = new ZPackage();
            package.Write(JsonConvert.SerializeObject(Capture()));
            return package;
        }

        private static IEnumerator IgnoreClientPackage(long sender, ZPackage package)
        {
            yield break;
        }

        private IEnumerator ReceiveServerPackage(long sender, ZPackage package)
        {
            var network = ZNet.instance;
            if (network == null || network.IsServer())
            {
                yield break;
            }

            var serverPeer = network.GetServerPeer();
            // The sender must be the known server peer. Without one, the package is accepted only
            // while some peer flagged as server is not yet ready.
            bool authorized = serverPeer != null
                ? serverPeer.m_uid == sender
                : network.GetPeers().Any(peer => peer.m_server && !peer.IsReady());
            if (!authorized)
            {
                yield break;
            }

            try
            {
                // Validate throws before any table is touched, so a malformed package leaves the
                // current tables in place.
                var snapshot = JsonConvert.DeserializeObject<TableSnapshot>(package.ReadString());
                Validate(snapshot);
                Apply(snapshot);
                _usingServerTables = true;
                _dirty = false;
                Jotunn.Logger.LogInfo(
                    "Server progression and resource XP tables synchronized."
                );
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogError(
                    "Invalid server progression tables: " + exception.Message
                );
            }
        }

        /// <summary>
        /// Fixed order of creature, pickable, mining and woodcutting; Entries[i] and Groups[i] of a
        /// snapshot belong to the table at index i. A new array is built on each access.
        /// </summary>
        private XpTable[] Tables =>
            new[]
            {
                _resources.CreatureExperienceTable,
                _resources.PickableExperienceTable,
                _resources.MiningExperienceTable,
                _resources.WoodcuttingExperienceTable
            };

        private TableSnapshot Capture()
        {
            return new TableSnapshot
            {
                Levels = _resources.LevelExperienceTable.ExportEntries(),
                Entries = Tables.Select(table => table.ExportEntries()).ToArray(),
                Groups = Tables.Select(table => table.ExportGroups()).ToArray()
            };
        }

        /// <summary>
        /// Levels needs at most 998 entries, each above 0, with a total that fits in an int. For
        /// example, two entries of int.MaxValue are each positive but sum past the limit, so they
        /// are rejected. Exactly four non-null entry maps and group maps are required; their
        /// contents are not checked.
        /// </summary>
        private static void Validate(TableSnapshot snapshot)
        {
            if (
                snapshot?.Levels == null ||
                snapshot.Levels.Length > 998 ||
                snapshot.Levels.Any(value => value <= 0) ||
                snapshot.Levels.Sum(value => (long)value) > int.MaxValue ||
                snapshot.Entries?.Length != 4 ||
                snapshot.Groups?.Length != 4 ||
                snapshot.Entries.Any(table => table == null) ||
                snapshot.Groups.Any(table => table == null)
            )
            {
                throw new ArgumentException("Malformed XP table snapshot");
            }
        }

        private void Apply(TableSnapshot snapshot)
        {
            var tables = Tables;
            for (int index = 0; index < tables.Length; ++index)
            {
                tables[index].ReplaceEntries(
                    snapshot.Entries[index],
                    snapshot.Groups[index]
                );
            }

            // The level table is replaced by a new instance, not edited in place.
            _resources.SetLevelExperienceTable(new LevelExperienceTable(snapshot.Levels));
        }

        public void Dispose()
        {
            _config.UseOriginalExperienceTable.SettingChanged -= OnSettingChanged;
            _config.MaxLevel.SettingChanged -= OnSettingChanged;
            _config.InitialMaxExperience.SettingChanged -= OnSettingChanged;
            _config.MaxExperienceModifierFormula.SettingChanged -= OnSettingChanged;
        }

        /// <summary>
        /// JSON form of the package; its array layout follows Tables.
        /// </summary>
        private sealed class TableSnapshot
        {
            public int[] Levels;
            public Dictionary<string, int>[] Entries;
            public Dictionary<string, string>[] Groups;
        }
    }
}
