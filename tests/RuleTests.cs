
/// <summary>The rules that the jobs rest on, part by part.</summary>
public class RuleTests
{
    /// <summary>
    /// Returns a fresh all-zero board on each read, so a test can change one without affecting
    /// another.
    /// </summary>
    static byte[] Blank => new byte[BoardData.ByteCount];
    /// <summary>
    /// Counter shared by every test so that each record built by Record gets its own ZDOID.
    /// </summary>
    static uint ids;

    static ZDO Record(string prefab)
    {
        var record = new ZDO { m_uid = new ZDOID(1, ++ids) };
        record.SetPrefab(prefab.GetStableHashCode());
        return record;
    }

    /// <summary>
    /// Returns a fresh board with the single pixel (x, y) set to the given colour.
    /// </summary>
    static byte[] With(int x, int y, byte color) { byte[] pixels = Blank; BoardData.SetPixel(pixels, x, y, color); return pixels; }

    [Fact]
    public void BoardDataDecodesOnlyWholeBase64BoardsOfEightColours()
    {
        string blank = BoardSchema.Blank;
        // 0x77 packs colour 7 in both nibbles, so a full board of it decodes. The failures below
        // cover null, a string that is too short or too long, a character outside Base64, and
        // colour 8 in either nibble.
        Assert.True(BoardData.TryDecode(Convert.ToBase64String(Enumerable.Repeat((byte)0x77, BoardData.ByteCount).ToArray()), out _));
        Assert.False(BoardData.TryDecode(null, out _));
        Assert.False(BoardData.TryDecode(blank.Substring(4), out _));
        Assert.False(BoardData.TryDecode(blank + "AAAA", out _));
        Assert.False(BoardData.TryDecode("!" + blank.Substring(1), out _));
        foreach (byte nibble in new byte[] { 0x08, 0x80 }) {
            byte[] pixels = Blank;
            pixels[100] = nibble;
            Assert.False(BoardData.TryDecode(Convert.ToBase64String(pixels), out _));
        }
    }

    [Fact]
    public void PixelsSitLowNibbleFirstAndOutOfRangeSetsChangeNothing()
    {
        byte[] pixels = With(1, 0, 5);
        BoardData.SetPixel(pixels, 0, 0, 3);
        BoardData.SetPixel(pixels, 2, 1, 7);
        // Two pixels share a byte, with the lower x in the low nibble. (0,0)=3 and (1,0)=5 give
        // 0x53. (2,1) is index 1 × 128 + 2 = 130, the low nibble of byte 65, giving 0x07.
        Assert.Equal((0x53, 0x07, 7, 5), (pixels[0], pixels[65], (int)BoardData.Pixel(pixels, 2, 1), (int)BoardData.Pixel(pixels, 1, 0)));
        byte[] before = (byte[])pixels.Clone();
        // x outside 0..127, y outside 0..71 and colour 8 are each ignored, so the array stays as
        // it was.
        foreach ((int x, int y, byte color) in new[] { (-1, 0, (byte)1), (128, 0, (byte)1), (0, -1, (byte)1), (0, 72, (byte)1), (0, 0, (byte)8) })
            BoardData.SetPixel(pixels, x, y, color);
        Assert.Equal(before, pixels);
    }

    [Fact]
    public void MergeWritesOnlyTheDraftsOwnChangesOverTheSavedCopy()
    {
        byte[] saved = With(1, 1, 2), baseline = With(5, 5, 6), draft = With(3, 3, 4);
        // The draft cleared (5,5) against its baseline, so the merge writes 0 there. It takes
        // (3,3)=4 from the draft and keeps the saved copy's (1,1)=2, which the draft did not
        // touch. The saved array itself must not be changed.
        BoardData.SetPixel(saved, 5, 5, 6);
        byte[] merged = BoardData.MergeDraft(saved, baseline, draft);
        Assert.Equal((2, 4, 0), (BoardData.Pixel(merged, 1, 1), BoardData.Pixel(merged, 3, 3), BoardData.Pixel(merged, 5, 5)));
        Assert.Equal(6, BoardData.Pixel(saved, 5, 5));
    }

    [Fact]
    public void SchemaKnowsOnlySchemaTwoSignsOfKindsOneToThree()
    {
        ZDO sign = Record("sign");
        sign.Set(BoardSchema.SchemaKey, 2);
        // Kind reads 0 for kind 0, kind 4, schema 1 and a non-sign prefab.
        foreach (int kind in new[] { 0, 4 }) { sign.Set(BoardSchema.KindKey, kind); Assert.Equal(0, BoardSchema.Kind(sign)); }
        sign.Set(BoardSchema.KindKey, 3);
        Assert.Equal(3, BoardSchema.Kind(sign));
        sign.Set(BoardSchema.SchemaKey, 1);
        Assert.Equal(0, BoardSchema.Kind(sign));
        ZDO other = Record("Player");
        other.Set(BoardSchema.SchemaKey, 2);
        other.Set(BoardSchema.KindKey, 3);
        Assert.Equal(0, BoardSchema.Kind(other));
        // Initialize throws for a record that is neither a sign nor an old board, and for a kind
        // outside 1..3.
        Assert.Throws<InvalidOperationException>(() => BoardSchema.Initialize(other, 1));
        Assert.Throws<ArgumentException>(() => BoardSchema.Initialize(sign, 4));
    }

    [Fact]
    public void InitializeKeepsValidPixelsAndTextAndBlanksTheRest()
    {
        ZDO old = Record("piece_whiteboard_large"), sign = Record("sign");
        string drawn = Convert.ToBase64String(With(9, 9, 3));
        old.Set(BoardSchema.DataKey, drawn);
        old.Set(ZDOVars.s_text, "Plans");
        sign.Set(BoardSchema.DataKey, "not pixels");
        // An old board keeps pixels that decode and its text, and is turned into a sign of the
        // given kind. A sign whose data does not decode gets the blank board and the default text.
        BoardSchema.Initialize(old, 3);
        BoardSchema.Initialize(sign, 1);
        Assert.Equal((BoardSchema.SignHash, 3, drawn, "Plans"), (old.GetPrefab(), BoardSchema.Kind(old), old.GetString(BoardSchema.DataKey), old.GetString(ZDOVars.s_text)));
        Assert.Equal((BoardSchema.Blank, "Chalkboard"), (sign.GetString(BoardSchema.DataKey), sign.GetString(ZDOVars.s_text)));
    }

    [Fact]
    public void MigrationBacksUpEachOldRecordOnceBeforeConvertingAndNothingWhenTheBackupFails()
    {
        ZDO old = Record("piece_whiteboard_medium");
        int[] backedUp = null;
        // The same record passed twice is backed up and converted once, and a record that is
        // already a sign is skipped, so the count is 1.
        Assert.Equal(1, BoardMigration.Convert(new[] { old, old, Record("sign") }, records => backedUp = records.Select(r => r.GetPrefab()).ToArray()));
        Assert.Equal(new[] { "piece_whiteboard_medium".GetStableHashCode() }, backedUp);
        Assert.Equal(2, BoardSchema.Kind(old));
        ZDO failed = Record("piece_whiteboard");
        // When the backup callback throws, the exception reaches the caller and the record keeps
        // its old prefab.
        Assert.Throws<IOException>(() => BoardMigration.Convert(new[] { failed }, records => throw new IOException()));
        Assert.Equal("piece_whiteboard".GetStableHashCode(), failed.GetPrefab());
    }

    [Fact]
    public void MigratedWorldStaysClosedToJoiningPeersUntilItIsSaved()
    {
        if (Game.Isolated()) return;
        new Game().Call(nameof(World.Legacy), World.Folder);
        string blocker = Directory.CreateDirectory(Path.Combine(World.Folder, "world.db.new")).FullName;
        World.Host();
        // The directory named world.db.new makes the save fail, so the hook keeps joining peers
        // out and the save number stays 0 until the directory is removed.
        Assert.False(BoardPatches.BeforePeerInfo());
        Assert.Equal(0u, SaveSystem.GetSaveNumber());
        Directory.Delete(blocker);
        Assert.True(BoardPatches.BeforePeerInfo());
        Assert.Equal(1u, SaveSystem.GetSaveNumber());
    }

    [Fact]
    public void PixelDraftQueuesOnlyChangedPixelsInRangeUnlessReplacingAll()
    {
        var draft = new PixelDraft(Blank);
        // Out-of-range sets, colour 8, and colour 0 on a pixel that is already 0 queue nothing.
        // Replacing with the same blank board leaves the draft clean.
        foreach ((int x, int y, byte color) in new[] { (-1, 0, (byte)1), (128, 0, (byte)1), (0, 72, (byte)1), (0, 0, (byte)8), (0, 0, (byte)0) })
            draft.Set(x, y, color);
        draft.Replace(Blank);
        Assert.False(draft.Dirty);
        var sent = new List<PixelDraft.Edit>();
        draft.Replace(With(5, 2, 3));
        // Only the changed pixel is queued: (5,2) is index 2 × 128 + 5 = 261.
        draft.Flush(0, () => sent.Count + 1, sent.Add);
        Assert.Equal((261, 3), (Assert.Single(sent).Index, (int)sent[0].Color));
        // With true, every pixel is queued. Each flush sends at most 256, and no more than 512 may
        // wait for an answer, counting the one from request 1. So the totals run 257, 512, 512,
        // and one answer frees one slot, giving 513.
        draft.Replace(With(5, 2, 3), true);
        int request = 100;
        for (int call = 1; call <= 3; call++) {
            draft.Flush(0, () => ++request, sent.Add);
            Assert.Equal(1 + Math.Min(256 * call, 512 - 1), sent.Count);
        }
        draft.Acknowledge(101, true);
        draft.Flush(0, () => ++request, sent.Add);
        Assert.Equal(513, sent.Count);
    }

    [Fact]
    public void PixelDraftIgnoresStaleAnswersButTheLiveRefusalFailsItUntilRetryResendsInRequestOrder()
    {
        var draft = new PixelDraft(Blank);
        var sent = new List<PixelDraft.Edit>();
        int request = 0;
        for (int x = 1; x <= 3; x++) draft.Set(x, 0, (byte)x);
        draft.Flush(0, () => ++request, sent.Add);
        // A second answer for request 1 and an answer for unknown request 99 are ignored. Only the
        // refusal of request 3, which is still waiting, fails the draft.
        draft.Acknowledge(1, true);
        draft.Acknowledge(1, false);
        draft.Acknowledge(99, false);
        Assert.False(draft.Failed);
        draft.Set(4, 0, 4);
        draft.Set(3, 0, 7);
        draft.Acknowledge(3, false);
        Assert.True(draft.Failed);
        sent.Clear();
        // A failed draft sends nothing until Retry. Retry then resends the waiting index 2 first,
        // followed by the queued index 4 and then index 3, under new requests 4, 5 and 6.
        draft.Flush(0, () => ++request, sent.Add);
        Assert.Empty(sent);
        draft.Retry();
        draft.Flush(0, () => ++request, sent.Add);
        Assert.Equal(new[] { (2, 4), (4, 5), (3, 6) }, sent.Select(edit => (edit.Index, edit.Request)));
    }

    [Fact]
    public void PixelDraftLaysPendingEditsInRequestOrderThenQueuedOnesOverTheHostCopyAndFailsAfterTenSeconds()
    {
        var draft = new PixelDraft(Blank);
        int request = 20;
        draft.Set(0, 0, 1);
        // Request numbers fall from 10 to 0, so pixel (0,0) is laid in request order, colour 2
        // (request 0) and then colour 1 (request 10), and ends as 1. The queued (1,0)=3 goes on
        // top, over the host copy's (2,0)=6.
        draft.Flush(0, () => request -= 10, edit => { });
        draft.Set(0, 0, 2);
        draft.Flush(1, () => request -= 10, edit => { });
        draft.Set(1, 0, 3);
        draft.Observe(With(2, 0, 6));
        Assert.Equal((1, 3, 6), (BoardData.Pixel(draft.Pixels, 0, 0), BoardData.Pixel(draft.Pixels, 1, 0), BoardData.Pixel(draft.Pixels, 2, 0)));
        // With edits sent at times 0 and 1, 10 seconds does not fail the draft but 10.5 does, and
        // failing also clears Closing.
        draft.CheckTimeout(10);
        Assert.False(draft.Failed);
        draft.Closing = true;
        draft.CheckTimeout(10.5f);
        Assert.Equal((true, false), (draft.Failed, draft.Closing));
    }

    [Fact]
    public void AutosaveDraftSubmitsThrottledChangesAndKeepsLaterEditsDirty()
    {
        var draft = new AutosaveDraft(Blank, 3);
        // Nothing has changed yet, so there is nothing to submit.
        Assert.False(draft.ShouldSubmit(1, false));
        draft.Changed(1);
        draft.Pixels[0] = 0x11;
        // The second argument of BeginSubmit is a revision and the third a time. While this submit
        // waits, further submits and observed host copies are turned away.
        Assert.True(draft.ShouldSubmit(1, false) && draft.BeginSubmit(With(2, 2, 5), 4, 1));
        Assert.False(draft.ShouldSubmit(5, false) || draft.BeginSubmit(null, 3, 5) || draft.Observe(With(1, 1, 1), 9));
        draft.Changed(1.05f);
        draft.Pixels[1] = 0x22;
        // Accepting at revision 5 leaves the draft dirty because of the edit made at 1.05. The
        // baseline takes the submitted byte 0 and the host's (2,2)=5, but not the later byte 1.
        Assert.False(draft.Acknowledge(true, 5, 1.1f));
        Assert.Equal((5, true, 0x11, 0, 5), (draft.Revision, draft.Dirty, (int)draft.Baseline[0], (int)draft.Baseline[1], (int)BoardData.Pixel(draft.Baseline, 2, 2)));
        // The next submit is held back at 1.05 and allowed at 1.1.
        Assert.False(draft.ShouldSubmit(1.05f, false));
        Assert.True(draft.ShouldSubmit(1.1f, false));
        Assert.True(draft.BeginSubmit(draft.Baseline, 5, 1.1f));
        // Once the answer is in, a host copy at the draft's own revision 6 is ignored, while
        // revision 7 replaces the baseline.
        Assert.False(draft.Acknowledge(true, 6, 1.2f) || draft.Dirty || draft.Observe(With(1, 1, 1), 6));
        Assert.True(draft.Observe(With(1, 1, 1), 7));
        Assert.Equal((7, 1), (draft.Revision, (int)BoardData.Pixel(draft.Baseline, 1, 1)));
    }

    [Fact]
    public void AutosaveDraftClosesOnTheLastAcceptedSaveAndStopsAfterThreeFailuresOrATimeout()
    {
        var draft = new AutosaveDraft(Blank, 0);
        // A clean draft may close at once; a dirty one may not.
        Assert.True(draft.RequestClose());
        draft.Changed(0);
        // At 0.05 no submit is due until the close request, after which a submit is due.
        Assert.False(draft.ShouldSubmit(0.05f, false));
        Assert.False(draft.RequestClose());
        Assert.True(draft.ShouldSubmit(0.05f, false));
        // Each refusal raises Failures and cancels the close. After three, no further submit is
        // due even with new changes.
        for (int failure = 1; failure <= 3; failure++) {
            draft.BeginSubmit(Blank, 0, failure);
            Assert.False(draft.Acknowledge(false, 0, failure));
            Assert.Equal((failure, false), (draft.Failures, draft.Closing));
        }
        Assert.False(draft.ShouldSubmit(10, false));
        draft.Changed(10);
        // A submit begun at 10 times out at 20.5 but not at 20, and the failure count stays at 3.
        Assert.True(draft.BeginSubmit(Blank, 0, 10));
        Assert.False(draft.CheckTimeout(20));
        Assert.True(draft.CheckTimeout(20.5f));
        Assert.Equal((3, false), (draft.Failures, draft.ShouldSubmit(30, false)));
        draft.RequestClose();
        draft.BeginSubmit(Blank, 0, 30);
        // A closing draft reports, through Acknowledge, that it may close once its save is
        // accepted.
        Assert.True(draft.Acknowledge(true, 1, 30));
    }

    [Fact]
    public void UndoHistoryIsClearedAtThirtyStrokes()
    {
        if (Game.Isolated()) return;
        World.Host();
        ZDO record = World.Record(World.Place(1, World.Near));
        World.Use();
        // Thirty-one strokes land at x = 0, 2, …, 60. After two undos only the last is gone:
        // (60,0) is 0 and (58,0) is still 1, because the history was cleared at thirty strokes.
        for (int stroke = 0; stroke <= 30; stroke++) World.Stroke(2 * stroke, 0);
        World.Click(14);
        World.Click(14);
        Engine.Frame();
        Assert.Equal((0, 1), (World.At(record, 60, 0), World.At(record, 58, 0)));
    }
}
