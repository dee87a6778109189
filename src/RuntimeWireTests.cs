/*
 * Drives the board's network handlers through the live ZRoutedRpc router on a running host and
 * reports each expectation to the check callback as a pass flag and a label. It confirms that
 * every board RPC is registered, then sends a hello to the host itself. It then places a board
 * with a writer beside it and sends a pixel edit, a whole-board save and two malformed requests,
 * comparing the ZDO fields and the DrawingBoard after each. Both objects are destroyed in finally.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimWhiteboard;

internal static class RuntimeWireTests
{
    /// <summary>
    /// Each request goes to this host's own uid through ZRoutedRpc.instance, so it is written into a
    /// package and read back by the router, like one from a client.
    /// </summary>
    public static void Run(Action<bool, string> check)
    {
        ZRoutedRpc router = ZRoutedRpc.instance;
        // m_functions is private, so it is read by reflection; its keys are the stable hash codes
        // of the RPC names, which is why each name below is looked up by its hash.
        IDictionary functions = (IDictionary)AccessTools.Field(typeof(ZRoutedRpc), "m_functions").GetValue(router);
        foreach (string name in new[] { BoardNetwork.Hello, BoardNetwork.HelloResult, BoardNetwork.Save, BoardNetwork.Result, BoardNetwork.Pixel, BoardNetwork.PixelResult })
        {
            check(functions.Contains(name.GetStableHashCode()), $"RPC registered on the live router: {name}");
        }

        long host = ZNet.GetUID();
        FieldInfo handshake = AccessTools.Field(typeof(BoardNetwork), "handshake");
        // Cleared first so that a true value afterwards can only come from the hello answered in
        // this run.
        handshake.SetValue(null, false);
        router.InvokeRoutedRPC(host, BoardNetwork.Hello, BoardNetwork.Protocol);
        check((bool)handshake.GetValue(null), "hello through the router is answered with the protocol");

        Vector3 position = new Vector3(400, 0, 400);
        GameObject board = RuntimeWorldTests.Place(1, position);
        GameObject writer = RuntimeWorldTests.Writer(position);
        try
        {
            ZDO record = board.GetComponent<ZNetView>().GetZDO();
            DrawingBoard drawing = board.GetComponent<DrawingBoard>();
            int revision = record.GetInt(BoardSchema.RevisionKey, 0);
            // Index 5 * Width + 7 is row 5, column 7 in row-major order, which matches
            // Pixel(pixels, 7, 5) in the check below; the colour is 3.
            router.InvokeRoutedRPC(host, BoardNetwork.Pixel, record.m_uid, BoardNetwork.NextRequest(), 5 * BoardData.Width + 7, 3);
            check(BoardData.TryDecode(record.GetString(BoardSchema.DataKey, ""), out byte[] pixels) && BoardData.Pixel(pixels, 7, 5) == 3 && record.GetInt(BoardSchema.RevisionKey, 0) == revision + 1,
                "pixel edit through the router lands in the record one revision up");
            check(drawing.Revision == revision + 1 && BoardData.Pixel(drawing.ReadPixels(), 7, 5) == 3, "board shows the acknowledged pixel edit");

            byte[] snapshot = new byte[BoardData.ByteCount];
            BoardData.SetPixel(snapshot, 100, 60, 6);
            string encoded = Convert.ToBase64String(snapshot);
            // The save names revision + 1 as the revision it was made against, the value left by
            // the pixel edit, so it is expected to land and raise the revision to revision + 2.
            router.InvokeRoutedRPC(host, BoardNetwork.Save, record.m_uid, BoardNetwork.NextRequest(), revision + 1, encoded);
            check(record.GetString(BoardSchema.DataKey, "") == encoded && record.GetInt(BoardSchema.RevisionKey, 0) == revision + 2, "whole-board save through the router replaces the record's pixels");

            // Width * Height is one past the last pixel index, the smallest value out of range.
            router.InvokeRoutedRPC(host, BoardNetwork.Pixel, record.m_uid, BoardNetwork.NextRequest(), BoardData.Width * BoardData.Height, 1);
            router.InvokeRoutedRPC(host, BoardNetwork.Save, record.m_uid, BoardNetwork.NextRequest(), revision + 2, "not a board");
            check(record.GetString(BoardSchema.DataKey, "") == encoded && record.GetInt(BoardSchema.RevisionKey, 0) == revision + 2, "out-of-range pixel and undecodable snapshot are refused and change nothing");
        }
        finally
        {
            ZNetScene.instance.Destroy(writer);
            ZNetScene.instance.Destroy(board);
        }
    }
}
