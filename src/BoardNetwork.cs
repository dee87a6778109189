/*
 * Carries board edits between players and the host over routed RPCs; the host holds the
 * authoritative pixels and revision of each board. Clients first send Hello with the protocol
 * number, and the host records matching peers in capable; only those may save whole boards or set
 * single pixels. The host keeps a HostState per board in canonical and writes it back to any world
 * record that drifts, whether from incoming network data, a save snapshot or the periodic
 * Reconcile. Results go back to the sender, accepted pixels go to every capable peer, and each
 * client forwards them to its attached DrawingBoard.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimWhiteboard
{
    public static class BoardNetwork
    {
        /// <summary>
        /// Hello carries this number; a peer whose number differs is dropped from capable and is
        /// answered with 0.
        /// </summary>
        public const int Protocol = 3;
        public const string Hello = "ChalkboardV2_Hello";
        public const string HelloResult = "ChalkboardV2_HelloResult";
        public const string Save = "ChalkboardV2_Save";
        public const string Result = "ChalkboardV2_Result";
        public const string Pixel = "ChalkboardV3_Pixel";
        public const string PixelResult = "ChalkboardV3_PixelResult";

        static ZRoutedRpc router;
        static bool handshake;
        static float nextHello, nextReconcile;
        static int sequence;
        /// <summary>
        /// Boards altered by single pixels are collected here, so their records are force-sent in
        /// one batch per Tick rather than once per pixel.
        /// </summary>
        static readonly HashSet<ZDOID> changed = new HashSet<ZDOID>();
        static readonly Dictionary<ZDOID, HostState> canonical = new Dictionary<ZDOID, HostState>();
        /// <summary>
        /// The peer object stored per UID lets later calls confirm that the UID still belongs to
        /// the connection that said Hello; the host itself is stored with null.
        /// </summary>
        static readonly Dictionary<long, ZNetPeer> capable = new Dictionary<long, ZNetPeer>();
        static readonly Dictionary<ZDOID, DrawingBoard> boards = new Dictionary<ZDOID, DrawingBoard>();

        sealed class HostState
        {
            public int Kind;
            public int Revision;
            public string Pixels;
            public HostState(ZDO record)
            {
                Kind = BoardSchema.Kind(record);
                // A negative stored revision is read as 0, and an unreadable pixel string is
                // replaced by a blank board.
                Revision = Math.Max(0, record.GetInt(BoardSchema.RevisionKey, 0));
                Pixels = record.GetString(BoardSchema.DataKey, "");
                if (!BoardData.TryDecode(Pixels, out _)) Pixels = BoardSchema.Blank;
            }
        }

        /// <summary>
        /// The host is ready once migration has finished; a client only after the host accepted its
        /// Hello.
        /// </summary>
        public static bool Ready => ZNet.instance != null && (ZNet.instance.IsServer() ? BoardMigration.Ready : handshake);
        public static long Host => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
        public static void Reset() { canonical.Clear(); changed.Clear(); capable.Clear(); boards.Clear(); router = null; handshake = false; nextHello = 0f; nextReconcile = 0f; sequence = 0; BoardMigration.Reset(); }

        public static void Register()
        {
            // A second call on the same router is skipped; a new router instance, as in a new
            // session, gets fresh registrations.
            if (ZRoutedRpc.instance == null || router == ZRoutedRpc.instance) return;
            router = ZRoutedRpc.instance;
            router.Register<ZDOID, int, int, int>(Pixel, ReceivePixel);
            router.Register<ZDOID, int, bool, int, string>(PixelResult, ReceivePixelResult);
            router.Register<int>(Hello, ReceiveHello);
            router.Register<int>(HelloResult, ReceiveHelloResult);
            router.Register<ZDOID, int, int, string>(Save, ReceiveSave);
            router.Register<ZDOID, int, bool, int, string>(Result, ReceiveResult);
        }

        public static void Tick()
        {
            if (ZNet.instance == null || ZDOMan.instance == null) return;
            Register();
            if (ZNet.instance.IsServer()) {
                BoardMigration.EnsureReady();
                // Host work runs at most once every 0.1 seconds of unscaled time.
                if (Time.unscaledTime < nextReconcile) return;
                nextReconcile = Time.unscaledTime + 0.1f;
                foreach (ZDOID id in changed) ZDOMan.instance.ForceSendZDO(id);
                changed.Clear();
                Reconcile();
                return;
            } else if (!handshake && Host != 0L && Time.unscaledTime >= nextHello) { nextHello = Time.unscaledTime + 2f; router.InvokeRoutedRPC(Host, Hello, Protocol); }
        }

        public static void Reconcile()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            // Keys are copied because entries for records that no longer exist are removed inside
            // the loop.
            foreach (ZDOID id in new List<ZDOID>(canonical.Keys)) {
                ZDO record = ZDOMan.instance.GetZDO(id);
                if (record == null) canonical.Remove(id);
                else RestoreCanonical(record);
            }
        }

        /// <summary>
        /// On the server the host's own UID counts as connected; otherwise the sender must be a
        /// current peer.
        /// </summary>
        static bool Connected(long sender) => sender == ZNet.GetUID() && ZNet.instance.IsServer() || ZNet.instance.GetPeer(sender) != null;

        static void ReceiveHello(long sender, int protocol)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Connected(sender)) return;
            if (protocol == Protocol) capable[sender] = ZNet.instance.GetPeer(sender); else capable.Remove(sender);
            router.InvokeRoutedRPC(sender, HelloResult, protocol == Protocol ? Protocol : 0);
        }
        static void ReceiveHelloResult(long sender, int protocol) { if (ZNet.instance != null && sender == Host) handshake = protocol == Protocol; }

        public static void Track(ZDO record)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || BoardSchema.Kind(record) == 0 || canonical.ContainsKey(record.m_uid)) return;
            canonical.Add(record.m_uid, new HostState(record));
        }

        public static void RestoreCanonical(ZDO record)
        {
            HostState state;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || record == null || !canonical.TryGetValue(record.m_uid, out state)) return;
            // Records that already match the stored state are left alone, so only drifted records
            // are rewritten and resent.
            if (record.GetPrefab() == BoardSchema.SignHash && BoardSchema.Kind(record) == state.Kind
                && record.GetInt(BoardSchema.RevisionKey, 0) == state.Revision
                && record.GetString(BoardSchema.DataKey, "") == state.Pixels) return;
            // The host takes ownership before writing the stored state, then force-sends the
            // record.
            record.SetOwner(ZNet.GetUID());
            Apply(record, state);
            ZDOMan.instance.ForceSendZDO(record.m_uid);
        }

        static void Apply(ZDO record, HostState state)
        {
            record.SetPrefab(BoardSchema.SignHash);
            record.Set(BoardSchema.SchemaKey, BoardSchema.Version);
            record.Set(BoardSchema.KindKey, state.Kind);
            record.Set(BoardSchema.DataKey, state.Pixels);
            record.Set(BoardSchema.RevisionKey, state.Revision);
        }

        public static int NextRequest() => ++sequence;
        public static void Submit(ZDOID id, int request, int revision, string pixels)
        {
            Register();
            if (!Ready || Host == 0L) return;
            // On the host, the local player's save skips the network and is handled directly, with
            // the host marked capable using a null peer.
            if (ZNet.instance.IsServer()) { capable[ZNet.GetUID()] = null; ReceiveSave(ZNet.GetUID(), id, request, revision, pixels); }
            else router.InvokeRoutedRPC(Host, Save, id, request, revision, pixels);
        }
        static void ReceiveSave(long sender, ZDOID id, int request, int expectedRevision, string encoded)
        {
            ZNetPeer reviewed;
            // For remote senders, the peer stored at Hello time must still be the current peer for
            // that UID.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !BoardMigration.Ready || !Connected(sender) || !capable.TryGetValue(sender, out reviewed) || sender != ZNet.GetUID() && reviewed != ZNet.instance.GetPeer(sender)) return;
            ZDO record = ZDOMan.instance.GetZDO(id);
            // Restoring first means Kind and the later checks see the host's values rather than
            // whatever the record was last given.
            if (record != null) RestoreCanonical(record);
            // Unknown or non-board IDs are refused with revision 0 and a blank snapshot.
            if (record == null || BoardSchema.Kind(record) == 0) { router.InvokeRoutedRPC(sender, Result, id, request, false, 0, BoardSchema.Blank); return; }
            Track(record);
            HostState state = canonical[id];
            // A save based on an older revision is refused. Revisions stop at int.MaxValue so the
            // increment never overflows.
            bool accepted = expectedRevision == state.Revision && state.Revision < int.MaxValue && BoardData.TryDecode(encoded, out _) && BoardAccess.CanWrite(sender, record.GetPosition());
            if (accepted) {
                state.Pixels = encoded; state.Revision++;
                record.SetOwner(ZNet.GetUID());
                Apply(record, state);
                ZDOMan.instance.ForceSendZDO(id);
            }
            // The reply always carries the host's current revision and pixels, so a refused client
            // can rebase: a client expecting 4 while the host is at 5 is refused and receives
            // revision 5 with the host's pixels.
            router.InvokeRoutedRPC(sender, Result, id, request, accepted, state.Revision, state.Pixels);
        }

        public static void SubmitPixel(ZDOID id, int request, int index, int color)
        {
            Register();
            if (!Ready || Host == 0L) return;
            if (ZNet.instance.IsServer()) { capable[ZNet.GetUID()] = null; ReceivePixel(ZNet.GetUID(), id, request, index, color); }
            else router.InvokeRoutedRPC(Host, Pixel, id, request, index, color);
        }
        static void ReceivePixel(long sender, ZDOID id, int request, int index, int color)
        {
            ZNetPeer reviewed;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !BoardMigration.Ready || !Connected(sender) || !capable.TryGetValue(sender, out reviewed) || sender != ZNet.GetUID() && reviewed != ZNet.instance.GetPeer(sender)) return;
            ZDO record = ZDOMan.instance.GetZDO(id);
            if (record != null) RestoreCanonical(record);
            // The index must lie in 0 to 9215 (128 × 72 − 1) and the colour in 0 to 7.
            if (record == null || BoardSchema.Kind(record) == 0 || index < 0 || index >= BoardData.Width * BoardData.Height || color < 0 || color >= BoardData.Colors || !BoardAccess.CanWrite(sender, record.GetPosition())) {
                router.InvokeRoutedRPC(sender, PixelResult, id, request, false, 0, "");
                return;
            }
            Track(record);
            HostState state = canonical[id];
            // At the maximum revision the pixel is refused, because the increment would overflow.
            if (state.Revision == int.MaxValue) { router.InvokeRoutedRPC(sender, PixelResult, id, request, false, state.Revision, ""); return; }
            // State pixels are valid Base64 here, since HostState and ReceiveSave check them and
            // this method stores only re-encoded bytes.
            byte[] pixels = Convert.FromBase64String(state.Pixels);
            // Index 200 gives x = 200 % 128 = 72 and y = 200 / 128 = 1.
            BoardData.SetPixel(pixels, index % BoardData.Width, index / BoardData.Width, (byte)color);
            state.Pixels = Convert.ToBase64String(pixels);
            state.Revision++;
            record.SetOwner(ZNet.GetUID());
            Apply(record, state);
            changed.Add(id);
            // The delta text is "index:color", for example "200:5".
            string delta = index + ":" + color;
            foreach (long peerId in new List<long>(capable.Keys))
                if (Connected(peerId) && (peerId == ZNet.GetUID() || capable[peerId] == ZNet.instance.GetPeer(peerId)))
                    router.InvokeRoutedRPC(peerId, PixelResult, id, peerId == sender ? request : 0, true, state.Revision, delta);
        }
        static void ReceivePixelResult(long sender, ZDOID id, int request, bool accepted, int revision, string delta)
        {
            // Replies are accepted only from the current host.
            if (ZNet.instance == null || sender != Host || revision < 0) return;
            int index = 0, color = 0;
            // Refusals carry no delta, so index and colour stay 0; accepted deltas that don't
            // parse or fall out of range are dropped.
            if (accepted) {
                string[] parts = delta.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[0], out index) || !int.TryParse(parts[1], out color)
                    || index < 0 || index >= BoardData.Width * BoardData.Height || color < 0 || color >= BoardData.Colors) return;
            }
            DrawingBoard board;
            if (boards.TryGetValue(id, out board) && board != null) board.PixelAcknowledged(request, accepted, revision, index, (byte)color);
        }

        public static void Attach(DrawingBoard board, ZDOID id) => boards[id] = board;
        /// <summary>
        /// The mapping is removed only if it still points at this board, so a newer board attached
        /// under the same ID stays hooked up.
        /// </summary>
        public static void Detach(DrawingBoard board, ZDOID id) { DrawingBoard active; if (boards.TryGetValue(id, out active) && active == board) boards.Remove(id); }
        static void ReceiveResult(long sender, ZDOID id, int request, bool accepted, int revision, string snapshot)
        {
            // Snapshots that don't decode to a full board are ignored.
            if (ZNet.instance == null || sender != Host || !BoardData.TryDecode(snapshot, out _) || revision < 0) return;
            DrawingBoard board;
            if (boards.TryGetValue(id, out board) && board != null) board.Acknowledge(request, accepted, revision, snapshot);
        }
    }
}
