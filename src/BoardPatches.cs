/*
 * Hooks the game's network, sign and save code with Harmony so chalkboards ride on ordinary sign
 * records. Session start resets BoardNetwork and registers its RPCs. Marked templates report the
 * sign prefab and have their record initialized and tracked. Signs with a DrawingBoard hand
 * interaction and hover text to it. World load, server open, peer info and save snapshots run
 * migration, gate on persistence and reconcile.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimWhiteboard
{
    /// <summary>
    /// Marker placed on board prefabs; Kind selects size 1 to 3.
    /// </summary>
    public sealed class BoardTemplate : MonoBehaviour { public int Kind; }

    [HarmonyPatch]
    public static class BoardPatches
    {
        /// <summary>
        /// The prefix clears all static state before the new ZNet instance starts, and the postfix
        /// registers RPCs once it exists.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPrefix] public static void SessionStarting() => BoardNetwork.Reset();
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix] public static void SessionStarted() => BoardNetwork.Register();

        [HarmonyPatch(typeof(ZNetView), "GetPrefabName"), HarmonyPostfix]
        public static void NetworkPrefab(ZNetView __instance, ref string __result)
        {
            var marker = __instance.GetComponent<BoardTemplate>();
            // Reporting "sign" makes board objects save and sync under the stock sign prefab name.
            if (marker != null && BoardSchema.ValidKind(marker.Kind)) __result = "sign";
        }

        [HarmonyPatch(typeof(ZNetView), "Awake"), HarmonyPostfix]
        public static void InitializeBacking(ZNetView __instance)
        {
            var marker = __instance.GetComponent<BoardTemplate>();
            if (marker != null && BoardSchema.ValidKind(marker.Kind) && __instance.IsValid()) {
                BoardSchema.Initialize(__instance.GetZDO(), marker.Kind);
                BoardNetwork.Track(__instance.GetZDO());
            }
        }

        [HarmonyPatch(typeof(Sign), "Awake"), HarmonyPostfix]
        public static void ObserveSign(Sign __instance)
        {
            // Every sign gets one SignDecoration, added only when it is missing.
            if (__instance.GetComponent<SignDecoration>() == null)
                __instance.gameObject.AddComponent<SignDecoration>();
        }

        [HarmonyPatch(typeof(Sign), "Interact"), HarmonyPrefix]
        public static bool Interact(Sign __instance, Humanoid __0, bool hold, bool alt, ref bool __result)
        {
            var board = __instance.GetComponent<DrawingBoard>();
            if (board == null) return true;
            __result = board.Interact(__0, hold, alt);
            // Returning false skips the stock sign code and uses the board's result; signs without
            // a DrawingBoard run as usual.
            return false;
        }
        [HarmonyPatch(typeof(Sign), "GetHoverText"), HarmonyPrefix]
        public static bool HoverText(Sign __instance, ref string __result)
        {
            var board = __instance.GetComponent<DrawingBoard>();
            if (board == null) return true;
            __result = board.GetHoverText();
            return false;
        }
        [HarmonyPatch(typeof(Sign), "GetHoverName"), HarmonyPrefix]
        public static bool HoverName(Sign __instance, ref string __result)
        {
            var board = __instance.GetComponent<DrawingBoard>();
            if (board == null) return true;
            __result = board.GetHoverName();
            return false;
        }

        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld"), HarmonyPostfix]
        public static void WorldLoaded()
        {
            // Errors are only logged here; the server still stays closed, because BeforeOpen
            // retries migration and refuses while it is not ready.
            try { BoardMigration.EnsureReady(); }
            catch (Exception exception) { WhiteboardPlugin.LogError("Migration failed: " + exception); }
        }

        [HarmonyPatch(typeof(ZNet), "OpenServer"), HarmonyPrefix]
        public static bool BeforeOpen()
        {
            // Returning false cancels opening the server until migration has run and its result
            // has been saved.
            try { BoardMigration.EnsurePersisted(MigrationPersistence.Save); return BoardMigration.Ready && BoardMigration.Persisted; }
            catch (Exception exception) { WhiteboardPlugin.LogError("Migration failed; server remains closed: " + exception); return false; }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPrefix]
        public static bool BeforePeerInfo()
        {
            // Clients pass through; on the host, a connecting peer's info is refused until
            // migration is persisted.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return true;
            try { BoardMigration.EnsurePersisted(MigrationPersistence.Save); return BoardMigration.Ready && BoardMigration.Persisted; }
            catch (Exception exception) { WhiteboardPlugin.LogError("Migration failed; connection blocked: " + exception); return false; }
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize"), HarmonyPostfix]
        public static void IncomingRecord(ZDO __instance) => BoardNetwork.RestoreCanonical(__instance);

        [HarmonyPatch(typeof(ZDOMan), "PrepareSave"), HarmonyPrefix]
        public static void BeforeSaveSnapshot() => BoardNetwork.Reconcile();
    }
}
