/*
 * Runs an in-game validation suite on a host whose migration is ready and returns a PASS/FAIL
 * report, also saved to a timestamped file. It checks that Harmony patches are owned by this
 * plugin and that the board templates keep the vanilla sign's Sign component, recipe and
 * colliders. It also runs migration and serializer roundtrips on scratch ZDOs never added to
 * ZDOMan. Extra wire and world suites run only headless with command-line flags. The first failing
 * check ends the run, and the finally block resets every scratch ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimWhiteboard;

public static class RuntimeSmokeTests
{
    public static string Run()
    {
        // Only a running server with ZDOMan and a ready migration is accepted.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || !BoardMigration.Ready)
        {
            throw new InvalidOperationException("Start a disposable local/host world before running chalkboard_validate.");
        }

        // A failing condition raises here.
        List<string> messages = new List<string>();
        // A failing check throws, so everything after it is skipped and the catch records the
        // failure.
        void check(bool condition, string name)
        {
            if (!condition)
            {
                throw new InvalidOperationException(name);
            }
            messages.Add("PASS " + name);
        }

        List<ZDO> scratch = new List<ZDO>();
        ZDO CreateScratchZdo()
        {
            // Ids start at 0xF0000000 plus the scratch count and advance past any id already used
            // by ZDOMan or another scratch record.
            uint suffix = 0xF0000000u + (uint)scratch.Count;
            while (ZDOMan.instance.GetZDO(new ZDOID(ZNet.GetUID(), suffix)) != null || scratch.Any(z => z.m_uid.Equals(new ZDOID(ZNet.GetUID(), suffix))))
            {
                ++suffix;
            }

            ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), suffix) };
            // Init is invoked by reflection to set up the bare ZDO before values are stored in it.
            AccessTools.Method(typeof(ZDO), "Init").Invoke(zdo, null);
            zdo.SetOwner(ZNet.GetUID());
            scratch.Add(zdo);
            return zdo;
        }

        try
        {
            MethodInfo[] hooks = { AccessTools.Method(typeof(ZNetView), "GetPrefabName"), AccessTools.Method(typeof(ZNetView), "Awake"), AccessTools.Method(typeof(Sign), "Awake"), AccessTools.Method(typeof(Sign), "Interact"), AccessTools.Method(typeof(ZDO), "Deserialize"), AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"), AccessTools.Method(typeof(ZDOMan), "PrepareSave"), AccessTools.Method(typeof(ZNet), "ServerLoadWorld") };
            foreach (MethodInfo hook in hooks)
            {
                // A missing method yields a null hook and info, so the check below reports it
                // instead of throwing.
                HarmonyLib.Patches info = hook == null ? null : Harmony.GetPatchInfo(hook);
                check(hook != null && info != null && info.Owners.Contains(WhiteboardPlugin.Guid), $"Harmony hook installed: {hook?.DeclaringType?.Name}.{hook?.Name}");
            }
            GameObject vanilla = PrefabManager.Instance.GetPrefab("sign");
            RuntimeCompatibilityTests.Run(check);
            check(vanilla != null && vanilla.GetComponent<Sign>() != null && vanilla.GetComponent<BoardTemplate>() == null, "vanilla sign prefab remains undecorated and retains Sign");
            for (int kind = 1; kind <= 3; ++kind)
            {
                // Kinds 1 to 3 map to LegacyNames[kind - 1].
                GameObject template = PrefabManager.Instance.GetPrefab(BoardSchema.LegacyNames[kind - 1]);
                check(template != null && template.GetComponent<Sign>() != null && template.GetComponent<BoardTemplate>().Kind == kind, $"menu template retains vanilla Sign: {BoardSchema.Name(kind)}");
                string resolved = (string)AccessTools.Method(typeof(ZNetView), "GetPrefabName").Invoke(template.GetComponent<ZNetView>(), null);
                check(resolved == "sign", $"actual patched GetPrefabName returns sign: {kind}");
                Piece.Requirement[] vanillaRequirements = vanilla.GetComponent<Piece>().m_resources;
                Piece.Requirement[] requirements = template.GetComponent<Piece>().m_resources;
                check(requirements.Length == vanillaRequirements.Length && requirements.Zip(vanillaRequirements, (a, b) => a.m_amount == b.m_amount && a.m_resItem == b.m_resItem).All(x => x), $"vanilla recipe/refunds retained: {kind}");
                check(template.GetComponentsInChildren<Collider>(true).Length == vanilla.GetComponentsInChildren<Collider>(true).Length, $"template solid collider count matches vanilla: {kind}");
            }

            ZDO legacy = CreateScratchZdo();
            // LegacyNames[1] is the kind-2 name, which is why the checks below expect Kind == 2.
            legacy.SetPrefab(BoardSchema.LegacyNames[1].GetStableHashCode());
            byte[] originalPixels = new byte[BoardData.ByteCount];
            // One colored pixel at (30, 40) makes the bitmap differ from an all-zero one.
            BoardData.SetPixel(originalPixels, 30, 40, 7);
            string encoded = Convert.ToBase64String(originalPixels);
            legacy.Set(BoardSchema.DataKey, encoded);
            legacy.Set(BoardSchema.RevisionKey, 12);
            bool backedUp = false;
            // The backup callback records whether the record it was given still carried the legacy
            // prefab hash at that moment.
            BoardMigration.Convert(new[] { legacy }, records => backedUp = records[0].GetPrefab() == BoardSchema.LegacyNames[1].GetStableHashCode());
            check(backedUp && BoardSchema.Kind(legacy) == 2 && legacy.GetString(BoardSchema.DataKey, "") == encoded && legacy.GetInt(BoardSchema.RevisionKey, 0) == 12, "migration preserves actual game ZDO metadata");

            ZPackage package = new ZPackage();
            legacy.Serialize(package);
            ZDO restored = CreateScratchZdo();
            // A fresh scratch record is filled only from the serialized bytes, so the checks see
            // what the serializer kept.
            restored.Deserialize(new ZPackage(package.GetArray()));
            check(BoardSchema.Kind(restored) == 2 && restored.GetString(BoardSchema.DataKey, "") == encoded && restored.GetInt(BoardSchema.RevisionKey, 0) == 12, "actual game serializer preserves bitmap, marker and revision");

            restored.Set(ZDOVars.s_text, "Vanilla label edit");
            ZPackage updated = new ZPackage();
            restored.Serialize(updated);
            ZDO updatedRestored = CreateScratchZdo();
            updatedRestored.Deserialize(new ZPackage(updated.GetArray()));
            check(updatedRestored.GetString(ZDOVars.s_text, "") == "Vanilla label edit" && updatedRestored.GetString(BoardSchema.DataKey, "") == encoded && BoardSchema.Kind(updatedRestored) == 2, "actual vanilla text update roundtrip retains opaque chalkboard fields");
            // Scratch records were never registered, so ZDOMan must still not know any of their
            // ids.
            check(scratch.All(z => ZDOMan.instance.GetZDO(z.m_uid) == null), "QA records never entered world state");
            // The extra suites need both a headless instance and the -chalkboard-validate
            // argument. Seed and verify each need their own flag.
            if (GUIManager.IsHeadless() && Array.IndexOf(Environment.GetCommandLineArgs(), "-chalkboard-validate") >= 0)
            {
                RuntimeWireTests.Run(check);
                RuntimeWorldTests.Placement(check);
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-chalkboard-world-seed") >= 0)
                {
                    RuntimeWorldTests.Seed(check);
                }
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-chalkboard-world-verify") >= 0)
                {
                    RuntimeWorldTests.Verify(check);
                }
            }
            // At this point messages holds only PASS lines, so its count is the number of checks
            // passed.
            messages.Add($"PASS runtime smoke suite; {messages.Count} checks. Live mixed-client transport is a separate gate.");
        }
        catch (Exception exception)
        {
            // The exception text includes the failed check's name as its message.
            messages.Add("FAIL " + exception);
        }
        finally
        {
            foreach (ZDO z in scratch)
            {
                // Reset runs on success or failure, clearing every scratch record created.
                z.Reset();
            }
        }

        string report = string.Join(Environment.NewLine, messages);
        string directory = Path.Combine(Paths.ConfigPath, "ValheimChalkboard", "validation");
        Directory.CreateDirectory(directory);
        // The seven-digit fraction of a second keeps report names from colliding between runs.
        string path = Path.Combine(directory, "runtime-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".txt");
        File.WriteAllText(path, report);
        WhiteboardPlugin.LogInfo(report + Environment.NewLine + "Runtime report: " + path);
        return report;
    }
}
