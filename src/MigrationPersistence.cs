/*
 * Saves the world through ZNet's SaveWorld, called by name with true as its bool argument. It
 * treats an unchanged SaveSystem save number as a failed commit and throws rather than logging
 * success.
 */
using System;
using HarmonyLib;

namespace ValheimWhiteboard;

internal static class MigrationPersistence
{
    internal static void Save()
    {
        // The save number is read first so a save that returns without writing can be detected by
        // comparison.
        uint before = SaveSystem.GetSaveNumber();
        AccessTools.Method(typeof(ZNet), "SaveWorld", new[] { typeof(bool) }).Invoke(ZNet.instance, new object[] { true });
        if (SaveSystem.GetSaveNumber() == before)
        {
            throw new InvalidOperationException("Migrated world did not commit; server remains closed.");
        }
        WhiteboardPlugin.LogInfo("Migrated world committed before opening server.");
    }
}
