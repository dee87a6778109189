/*
 * Converts boards stored under the older whiteboard prefabs into sign records on the host and
 * holds the server shut until that conversion is saved. EnsureReady scans every loaded world
 * record once, backs up and converts legacy records, and registers all boards with BoardNetwork.
 * EnsurePersisted then runs the given save once, when conversion changed something.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimWhiteboard
{
    public static class BoardMigration
    {
        public static bool Ready { get; private set; }
        public static bool Persisted { get; private set; }

        public static void Reset() { Ready = false; Persisted = false; }

        public static void EnsurePersisted(Action persist)
        {
            EnsureReady();
            // Does nothing on clients or before the world is loaded, since EnsureReady leaves
            // Ready false there.
            if (!Ready || Persisted) return;
            persist();
            Persisted = true;
        }

        public static int Convert(IEnumerable<ZDO> records, Action<IReadOnlyList<ZDO>> backup)
        {
            var legacy = new List<ZDO>();
            // The ID set keeps a record listed twice from being backed up and converted twice.
            var ids = new HashSet<ZDOID>();
            foreach (var record in records)
                if (BoardSchema.LegacyKind(record.GetPrefab()) != 0 && ids.Add(record.m_uid))
                    legacy.Add(record);
            // The backup runs before any record is changed, so if it throws, nothing has been
            // converted.
            if (legacy.Count > 0) backup(legacy);
            foreach (var record in legacy)
                BoardSchema.Initialize(record, BoardSchema.LegacyKind(record.GetPrefab()));
            return legacy.Count;
        }

        public static void EnsureReady()
        {
            if (Ready || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo index = typeof(ZDOMan).GetField("m_objectsByID", flags);
            // A missing index throws instead of skipping migration, which keeps the server closed
            // through the OpenServer and peer-info patches.
            if (index == null) throw new InvalidOperationException("World record index unavailable; migration cannot be verified");
            var records = index.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (records == null) throw new InvalidOperationException("Unexpected world record index");
            var loaded = new List<ZDO>(records.Values);
            int converted = Convert(loaded, MigrationBackup.Write);
            int boards = 0;
            foreach (var record in loaded)
                if (BoardSchema.Kind(record) != 0) { BoardNetwork.Track(record); boards++; }
            Ready = true;
            // With nothing converted there is nothing to save, so Persisted starts true.
            Persisted = converted == 0;
            WhiteboardPlugin.LogInfo("Vanilla sign migration complete: " + converted + " legacy boards converted; " + boards + " chalkboard signs tracked.");
        }
    }
}
