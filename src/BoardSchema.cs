/*
 * Defines how a board is stored on a sign record: its keys, its schema version, its kind 1 to 3,
 * and the legacy prefab names it replaces. Kind returns 0 for anything that is not a current
 * board, and callers use that as the not-a-board test.
 */
using System;

namespace ValheimWhiteboard
{
    public static class BoardSchema
    {
        public static readonly int SignHash = "sign".GetStableHashCode();
        public static readonly string[] LegacyNames = { "piece_whiteboard", "piece_whiteboard_medium", "piece_whiteboard_large" };
        public static readonly string Blank = Convert.ToBase64String(new byte[BoardData.ByteCount]);
        public const string KindKey = "chalkboard_kind_v2", SchemaKey = "chalkboard_schema", DataKey = "whiteboard_pixels_v1", RevisionKey = "whiteboard_revision_v1";
        public const int Version = 2;

        public static bool ValidKind(int kind) { return kind >= 1 && kind <= 3; }
        public static int Kind(ZDO zdo)
        {
            // A record counts only if it is a sign with schema version 2 and a kind from 1 to 3.
            if (zdo == null || zdo.GetPrefab() != SignHash || zdo.GetInt(SchemaKey, 0) != Version || !ValidKind(zdo.GetInt(KindKey, 0))) return 0;
            return zdo.GetInt(KindKey, 0);
        }
        public static float Scale(int kind) { return kind == 3 ? 2f : kind == 2 ? 1.5f : 1f; }
        public static string Name(int kind) { return "Chalkboard (" + (kind == 2 ? "Medium" : kind == 3 ? "Large" : "Small") + ")"; }
        /// <summary>
        /// Kinds follow list order, so the first legacy name maps to 1 and the last to 3; unknown
        /// prefabs give 0.
        /// </summary>
        public static int LegacyKind(int prefab) { for (int i = 0; i < LegacyNames.Length; i++) if (prefab == LegacyNames[i].GetStableHashCode()) return i + 1; return 0; }

        public static void Initialize(ZDO zdo, int kind)
        {
            if (zdo == null || !ValidKind(kind)) throw new ArgumentException("Invalid chalkboard record");
            if (zdo.GetPrefab() != SignHash && LegacyKind(zdo.GetPrefab()) == 0) throw new InvalidOperationException("Not a sign or legacy board");
            zdo.SetPrefab(SignHash);
            zdo.Set(SchemaKey, Version);
            zdo.Set(KindKey, kind);
            // Empty sign text is set to "Chalkboard"; existing text is kept.
            if (string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_text, ""))) zdo.Set(ZDOVars.s_text, "Chalkboard");
            // Valid existing pixels survive conversion; missing or invalid data becomes a blank
            // board.
            if (!BoardData.TryDecode(zdo.GetString(DataKey, ""), out _)) zdo.Set(DataKey, Blank);
        }
    }
}
