/*
 * Checks the board protocol between a host started in this process and client games joined over
 * loopback with Game.Join. The Client helper returns a game only after its Ready call is true, so
 * tests that use it begin after the Hello handshake. Tests that need the handshake still pending
 * call Game.Join directly instead. Work on a client goes through client.Call with the name of a
 * World helper, and Until is handed the client games it waits on. The host side is driven through
 * ZRoutedRpc and the board ZDOs directly.
 */
using static World;

/// <summary>A host started as the launcher starts it, and clients joined to it over loopback.</summary>
public class NetworkTests
{
    static Game Client(int port)
    {
        Game client = Game.Join(port);
        // Callers rely on this wait so that their first request is not refused for lack of a
        // confirmed Hello.
        Until(() => (bool)client.Call(nameof(Ready)), client);
        return client;
    }

    [Fact]
    public void ClientHoverConnectsUntilHelloResultThenOffersDraw()
    {
        if (Game.Isolated()) return;
        int port = Host();
        Place(1, Near);
        Game client = Game.Join(port);
        long uid = (long)client.Call(nameof(Uid));
        Until(() => ZNet.instance.GetPeer(uid) != null);
        // Reads the host's own Hello handler out of ZRoutedRpc's private m_functions table, keyed
        // by the stable hash of the RPC name. It is then re-registered inside a wrapper that
        // counts each call before forwarding, so hellos can be counted without changing what the
        // host does.
        var hello = (Action<long, int>)((Dictionary<int, Delegate>)AccessTools.Field(typeof(ZRoutedRpc), "m_functions").GetValue(ZRoutedRpc.instance))[BoardNetwork.Hello.GetStableHashCode()];
        int hellos = 0;
        ZRoutedRpc.instance.Register<int>(BoardNetwork.Hello, (sender, protocol) => { hellos++; hello(sender, protocol); });
        client.Call(nameof(Alone), nameof(Arrived));
        client.Call(nameof(Frame), 2f);
        // Before the Hello answer arrives the hover shows a connecting notice in place of the Draw
        // prompt, and Use must fail.
        Assert.Equal("Chalkboard (Small)\nConnecting to chalkboard host…", client.Call(nameof(Hover)));
        Assert.False((bool)client.Call(nameof(Use)));
        Until(() => (bool)client.Call(nameof(Ready)), client);
        Assert.Equal("Chalkboard (Small)\n[<color=yellow><b>E</b></color>] Draw", client.Call(nameof(Hover)));
        client.Call(nameof(Frame), 5f);
        // After the extra frame time the host must have received exactly two Hellos. The sleep and
        // extra frame give a third Hello a chance to arrive before the count is checked.
        Until(() => hellos >= 2);
        Thread.Sleep(50);
        Engine.Frame();
        Assert.Equal(2, hellos);
    }

    [Fact]
    public void ClientStrokesReachTheHostAndASecondClient()
    {
        if (Game.Isolated()) return;
        int port = Host();
        ZDO record = Record(Place(1, Near));
        Game drawer = Client(port), watcher = Client(port);
        Assert.True((bool)drawer.Call(nameof(Use)));
        drawer.Call(nameof(Stroke), new[] { 5, 5, 9, 5 });
        // The stroke must reach both the host's record and a second client's view of pixel (9,5).
        Until(() => At(record, 9, 5) == 1 && (int)watcher.Call(nameof(Pixel), 9, 5) == 1, drawer, watcher);
    }

    [Fact]
    public void WardRefusesAClientItDoesNotPermitUntilRetryAfterPermission()
    {
        if (Game.Isolated()) return;
        int port = Host();
        ZDO record = Record(Place(1, Near));
        // The ward exists before the client joins and lists nobody, so the client's first stroke
        // is refused and the record stays blank.
        var ward = new GameObject("ward", typeof(Piece), typeof(PrivateArea)).GetComponent<PrivateArea>();
        Game client = Client(port);
        client.Call(nameof(Use));
        client.Call(nameof(Stroke), new[] { 5, 5 });
        Until(() => (string)client.Call(nameof(Status)) == Refused, client);
        Assert.Equal(BoardSchema.Blank, record.GetString(BoardSchema.DataKey));
        // The client is permitted through the player ID stored on the character ZDO of its peer,
        // which is the ID the host checks.
        ward.m_permitted.Add(ZDOMan.instance.GetZDO(ZNet.instance.GetPeer((long)client.Call(nameof(Uid))).m_characterID).GetLong(ZDOVars.s_playerID));
        // After the permission the refused edit is sent again; it must land and the status must
        // change from Refused to Kept.
        client.Call(nameof(World.Retry));
        Until(() => At(record, 5, 5) == 1 && (string)client.Call(nameof(Status)) == Kept, client);
    }

    [Fact]
    public void TamperedRecordsComeBackAsTheHostsCopy()
    {
        if (Game.Isolated()) return;
        int port = Host();
        ZDO record = Record(Place(1, Near));
        Game client = Client(port);
        Step = 0;
        client.Call(nameof(Tamper));
        // Right after Tamper the client still sees its own change; it must then be replaced by the
        // host's copy. The host stays owner of the record and its data stays blank.
        Assert.Equal(1, client.Call(nameof(Pixel), 0, 0));
        Until(() => (int)client.Call(nameof(Pixel), 0, 0) == 0, client);
        Assert.Equal((ZNet.GetUID(), BoardSchema.Blank), (record.GetOwner(), record.GetString(BoardSchema.DataKey)));
        // A bad value written on the host is put back to blank by the time SaveWorld returns.
        record.Set(BoardSchema.DataKey, "tampered");
        ZNet.instance.SaveWorld(true);
        Assert.Equal(BoardSchema.Blank, record.GetString(BoardSchema.DataKey));
    }

    [Fact]
    public void ClosingWaitsForAnswersAndTenSilentSecondsFailUntilRetry()
    {
        if (Game.Isolated()) return;
        int port = Host();
        ZDO record = Record(Place(1, Near));
        Game client = Client(port);
        client.Call(nameof(Use));
        client.Call(nameof(Stroke), new[] { 5, 5 });
        client.Call(nameof(Escape));
        // Escape with an edit still unanswered leaves the editor open.
        Assert.NotNull(client.Call(nameof(Editor)));
        // Eleven seconds pass without an answer, over the ten-second limit, so the draft fails.
        // Retry resends the edit, and the second Escape closes the editor once it lands.
        client.Call(nameof(Frame), 11f);
        Assert.Equal(Refused, client.Call(nameof(Status)));
        client.Call(nameof(World.Retry));
        client.Call(nameof(Escape));
        Until(() => client.Call(nameof(Editor)) == null, client);
        Assert.Equal(1, At(record, 5, 5));
    }

    [Fact]
    public void HostRefusesUnconfirmedSendersBadIndicesColoursAndNonBoards()
    {
        if (Game.Isolated()) return;
        Host();
        ZDOID id = Record(Place(1, Near)).m_uid;
        long self = ZNet.GetUID();
        var answers = new List<string>();
        ZRoutedRpc.instance.Register<ZDOID, int, bool, int, string>(BoardNetwork.PixelResult, (sender, board, request, accepted, revision, delta) => answers.Add($"{request} {accepted} {revision} {delta}"));
        ZRoutedRpc.instance.Register<ZDOID, int, bool, int, string>(BoardNetwork.Result, (sender, board, request, accepted, revision, pixels) => answers.Add($"{request} {accepted} {revision} {pixels.Length}"));
        // Sends a pixel RPC to the host itself, so the host acts as both sender and receiver.
        void Send(ZDOID board, int request, int index, int color) => ZRoutedRpc.instance.InvokeRoutedRPC(self, BoardNetwork.Pixel, board, request, index, color);
        // The host has not yet heard a Hello from this sender, so request 1 gets no answer at all.
        Send(id, 1, 0, 1);
        Assert.Empty(answers);
        ZRoutedRpc.instance.InvokeRoutedRPC(self, BoardNetwork.Hello, BoardNetwork.Protocol);
        // Requests 2 and 3 put the index just outside 0 .. Width × Height - 1. Requests 4 and 5
        // put the colour outside 0 .. Colors - 1. Request 6 targets the player's record, which is
        // not a board.
        Send(id, 2, -1, 1);
        Send(id, 3, BoardData.Width * BoardData.Height, 1);
        Send(id, 4, 0, BoardData.Colors);
        Send(id, 5, 0, -1);
        Send(Record(Player.m_localPlayer.gameObject).m_uid, 6, 0, 1);
        Send(id, 7, 0, 1);
        ZRoutedRpc.instance.InvokeRoutedRPC(self, BoardNetwork.Save, id, 8, 1, "not a board");
        // Refusals carry revision 0 and an empty delta. Request 7 is accepted at revision 1 with
        // delta "0:1", which is index:colour. Refused request 8 returns the full board at revision
        // 1: 6144 characters, the Base64 length of 4608 bytes of two pixels each.
        Assert.Equal(new[] { "2 False 0 ", "3 False 0 ", "4 False 0 ", "5 False 0 ", "6 False 0 ", "7 True 1 0:1", "8 False 1 6144" }, answers);
    }

    [Fact]
    public void HostRefusesANewConnectionUnderAnOldUidUntilItSaysHello()
    {
        if (Game.Isolated()) return;
        int port = Host();
        ZDO record = Record(Place(1, Near));
        Game client = Client(port);
        long uid = (long)client.Call(nameof(Uid));
        ZNetPeer old = ZNet.instance.GetPeer(uid);
        // The client reconnects under the same UID, so a new peer replaces the old one, and the
        // host must ask it for Hello again.
        client.Call(nameof(Reconnect));
        Until(() => ZNet.instance.GetPeer(uid) != old && ZNet.instance.GetPeer(uid) != null);
        client.Call(nameof(Alone), nameof(Joined));
        // Index 0 is sent before the new Hello is answered. The twenty frames give it time to be
        // handled, yet the record must stay blank, and index 0 must still be 0 at the end.
        client.Call(nameof(SendPixel), record.m_uid.UserID, record.m_uid.ID, 0);
        for (int i = 0; i < 20; i++) { Engine.Frame(); Thread.Sleep(5); }
        Assert.Equal(BoardSchema.Blank, record.GetString(BoardSchema.DataKey));
        Until(() => (bool)client.Call(nameof(Ready)), client);
        client.Call(nameof(SendPixel), record.m_uid.UserID, record.m_uid.ID, 1);
        Until(() => At(record, 1, 0) == 1, client);
        Assert.Equal(0, At(record, 0, 0));
    }

    [Fact]
    public void ClientDropsMalformedAnswersAndAnswersNotFromTheHost()
    {
        if (Game.Isolated()) return;
        int port = Host();
        ZDOID id = Record(Place(1, Near)).m_uid;
        Game client = Client(port);
        long uid = (long)client.Call(nameof(Uid));
        client.Call(nameof(SelfAnswer), id.UserID, id.ID);
        // Each delta is index:colour. "x:1" does not parse, "1" has no colon, 9216 equals 128 × 72
        // and is past the last index, and colour 8 is outside the eight colours. Only "5:3" may
        // paint, so pixel (5,0) becomes 3 while (6,0) stays blank.
        foreach (string delta in new[] { "x:1", "1", "9216:1", "1:8", "5:3" })
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, BoardNetwork.PixelResult, id, 0, true, 1, delta);
        Until(() => (int)client.Call(nameof(Pixel), 5, 0) == 3, client);
        Assert.Equal(0, client.Call(nameof(Pixel), 6, 0));
    }

    [Fact]
    public void RemoteWritersAreCheckedThroughTheirCharacterRecordAndWards()
    {
        if (Game.Isolated()) return;
        int port = Host();
        // A remote writer is judged through the host's copy of the peer's character ZDO: its
        // position, dead flag, player ID and owner, and whether the ID in m_characterID points at
        // a player.
        long uid = (long)Client(port).Call(nameof(Uid));
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
        long id = player.GetLong(ZDOVars.s_playerID);
        bool Can() => BoardAccess.CanWrite(uid, Near);
        Assert.True(Can());
        Assert.False(BoardAccess.CanWrite(uid, new Vector3(0, 0, 6)));
        player.Set(ZDOVars.s_dead, true);
        Assert.False(Can());
        player.Set(ZDOVars.s_dead, false);
        // A player ID of 0 is refused.
        player.Set(ZDOVars.s_playerID, 0L);
        Assert.False(Can());
        player.Set(ZDOVars.s_playerID, id);
        // The character record must be owned by the peer itself; here the host takes ownership,
        // which refuses the write.
        player.SetOwner(ZNet.GetUID());
        Assert.False(Can());
        player.SetOwner(uid);
        // Pointing the peer's character ID at a board record must also refuse.
        peer.m_characterID = Record(Place(1, Near)).m_uid;
        Assert.False(Can());
        peer.m_characterID = player.m_uid;

        var ward = new GameObject("ward", typeof(Piece), typeof(PrivateArea));
        var area = ward.GetComponent<PrivateArea>();
        // An enabled ward that does not list the writer refuses it. The write is allowed again
        // when the ward is disabled or when the writer's player ID is its creator.
        Assert.False(Can());
        area.m_enabled = false;
        Assert.True(Can());
        area.m_enabled = true;
        ward.GetComponent<Piece>().m_creator = id;
        Assert.True(Can());
        ward.GetComponent<Piece>().m_creator = 0;
        // The ward permits only the host's local player, so the remote peer is refused while the
        // host, standing near, may write.
        area.m_permitted.Add(Player.m_localPlayer.GetPlayerID());
        Assert.False(Can());
        Assert.True(BoardAccess.CanWrite(ZNet.GetUID(), Near));
        Player.m_localPlayer.transform.position = new Vector3(0, 0, 8);
        Assert.False(BoardAccess.CanWrite(ZNet.GetUID(), Near));
    }
}
