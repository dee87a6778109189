/*
 * Writes the given ZDO records to a new, timestamped binary backup file under the BepInEx config
 * path. The file starts with a format tag string and the record count. Each record follows as its
 * id string, owner, position as three floats, and then its length-prefixed serialized ZPackage
 * bytes. Stream and disk flushes come before the success log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimWhiteboard;

public static class MigrationBackup
{
    public static void Write(IReadOnlyList<ZDO> records)
    {
        string directory = Path.Combine(Paths.ConfigPath, "ValheimChalkboard", "migration-backups");
        // CreateDirectory does nothing if the folder exists, so repeated backups share it.
        Directory.CreateDirectory(directory);

        // CreateNew keeps backups immutable; an existing backup is never replaced.
        string path = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".cbbackup");
        using FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        using BinaryWriter writer = new BinaryWriter(stream);
        writer.Write("ChalkboardMigrationBackupV2");
        writer.Write(records.Count);

        for (int i = 0; i < records.Count; ++i)
        {
            ZDO record = records[i];

            ZPackage package = new ZPackage();
            record.Serialize(package);
            byte[] serialized = package.GetArray();
            writer.Write(record.m_uid.ToString());
            writer.Write(record.GetOwner());
            Vector3 position = record.GetPosition();
            writer.Write(position.x);
            writer.Write(position.y);
            writer.Write(position.z);
            // BinaryWriter.Write(byte[]) writes raw bytes with no length, so this prefix is what
            // lets a reader know how many bytes to take.
            writer.Write(serialized.Length);
            writer.Write(serialized);
        }

        writer.Flush();
        // Flush(true) also asks the OS to flush its buffers to disk, so the backup is durable
        // before the caller continues.
        stream.Flush(true);
        WhiteboardPlugin.LogInfo("Backed up legacy board records to " + path);
    }
}
