/*
 * Checks board placement and world persistence on a running host, reporting through a check
 * callback. Place clones a board piece by kind, and Writer puts a player record of this host
 * beside it. Placement uses both to confirm that each of the three kinds becomes a vanilla sign
 * record and that Reconcile repairs tampered pixel data. Seed and Verify are split by a restart:
 * Seed draws Pattern on a large board, tags it with SeedText and saves the world, and Verify finds
 * that record again by its text and compares its pixels and revision. Drawn is the pixel
 * comparison the two share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimWhiteboard;

internal static class RuntimeWorldTests
{
    /// <summary>
    /// Written into the sign's text field so that Verify can find this record among all loaded ZDOs
    /// after the restart.
    /// </summary>
    const string SeedText = "chalkboard-world-seed";
    static readonly Vector3 SeedPosition = new Vector3(600, 0, 600);
    /// <summary>
    /// Pixel indices drawn by Seed, pixel i in colour i % 7 + 1, each raising the revision by one.
    /// </summary>
    static readonly int[] Pattern = { 0, 127, 128 * 36 + 64, 128 * 71, 128 * 72 - 1 };

    /// <summary>
    /// Places a board from its piece template, as the hammer does.
    /// </summary>
    internal static GameObject Place(int kind, Vector3 position)
    {
        // kind runs from 1 to 3 and indexes LegacyNames from zero, so kind 1 takes its first
        // entry.
        return UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(BoardSchema.LegacyNames[kind - 1]), position, Quaternion.identity);
    }

    /// <summary>
    /// A living player of this host at the position, so that the host's own edits pass BoardAccess.
    /// </summary>
    internal static GameObject Writer(Vector3 position)
    {
        GameObject writer = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Player"), position, Quaternion.identity);
        writer.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, 1L);
        return writer;
    }

    public static void Placement(Action<bool, string> check)
    {
        for (int kind = 1; kind <= 3; ++kind)
        {
            GameObject board = Place(kind, new Vector3(500 + 10 * kind, 0, 500));
            try
            {
                ZDO record = board.GetComponent<ZNetView>().GetZDO();
                check(record.GetPrefab() == BoardSchema.SignHash && record.GetInt(BoardSchema.SchemaKey, 0) == BoardSchema.Version && BoardSchema.Kind(record) == kind
                    && record.GetString(ZDOVars.s_text, "") == "Chalkboard" && record.GetString(BoardSchema.DataKey, "") == BoardSchema.Blank, $"placed piece is a vanilla sign record with blank pixels: {BoardSchema.Name(kind)}");
                // Corrupts the pixel field, so the check below passes only if the Reconcile call
                // puts back the blank value.
                record.Set(BoardSchema.DataKey, "tampered");
                BoardNetwork.Reconcile();
                check(record.GetString(BoardSchema.DataKey, "") == BoardSchema.Blank, $"host restores a tampered placed record: {kind}");
                DrawingBoard drawing = board.GetComponent<DrawingBoard>();
                check(drawing != null && drawing.DisplayName == BoardSchema.Name(kind), $"placed object carries its DrawingBoard: {BoardSchema.Name(kind)}");
            }
            finally
            {
                ZNetScene.instance.Destroy(board);
            }
        }
    }

    /// <summary>
    /// Leaves one large board, marked by its text, with the pattern drawn through the host's path,
    /// and commits the world.
    /// </summary>
    public static void Seed(Action<bool, string> check)
    {
        // Kind 3 is the kind Verify expects after the restart; the board is never destroyed here,
        // so it stays in the saved world.
        ZDO record = Place(3, SeedPosition).GetComponent<ZNetView>().GetZDO();
        record.Set(ZDOVars.s_text, SeedText);
        GameObject writer = Writer(SeedPosition);
        try
        {
            for (int i = 0; i < Pattern.Length; ++i)
            {
                // The colours i % 7 + 1 for the five entries run from 1 to 5 and are never 0, so
                // every drawn pixel differs from an undrawn one; each call is expected to raise
                // the revision by one.
                BoardNetwork.SubmitPixel(record.m_uid, BoardNetwork.NextRequest(), Pattern[i], i % 7 + 1);
            }
        }
        finally
        {
            ZNetScene.instance.Destroy(writer);
        }
        check(Drawn(record), "seeded board carries the pattern");
        MigrationPersistence.Save();
    }

    public static void Verify(Action<bool, string> check)
    {
        // ZDOMan keeps its records in a private dictionary, read here by reflection so that every
        // loaded record can be searched.
        var records = (Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance);
        ZDO record = records.Values.FirstOrDefault(z => z.GetString(ZDOVars.s_text, "") == SeedText);
        check(record != null && BoardSchema.Kind(record) == 3 && Drawn(record), "seeded board came through the restart with its kind and pattern");
        // The revision is expected to equal the number of pattern edits, Pattern.Length, which is
        // 5.
        check(record.GetInt(BoardSchema.RevisionKey, 0) == Pattern.Length, "seeded board came through the restart with its revision");
    }

    static bool Drawn(ZDO record)
    {
        // A data field that does not decode fails the comparison instead of throwing.
        if (!BoardData.TryDecode(record.GetString(BoardSchema.DataKey, ""), out byte[] pixels))
        {
            return false;
        }
        for (int i = 0; i < BoardData.Width * BoardData.Height; ++i)
        {
            // IndexOf gives the pixel's position in Pattern, or -1 when it is not drawn; the pixel
            // at Pattern[2] must hold colour 3, and every pixel not in Pattern must be 0.
            int drawn = Array.IndexOf(Pattern, i);
            if (BoardData.Pixel(pixels, i % BoardData.Width, i / BoardData.Width) != (drawn < 0 ? 0 : drawn % 7 + 1))
            {
                return false;
            }
        }
        return true;
    }
}
