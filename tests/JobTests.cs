/*
 * Runs each plugin job end to end in a game hosted in this process, using the static World
 * helpers. Host starts the world, Place builds a board of a given kind near the player, and Record
 * returns the board's ZDO. Use, Stroke, Click and Escape drive the drawing editor. Each in-process
 * test returns early when Game.Isolated() is true and calls Host before touching the world. State
 * that settles later, through ticks or the network, is checked with Until rather than read once.
 * The last test instead launches the headless launcher twice and reads the validation reports it
 * writes.
 */
using System.Diagnostics;
using Jotunn.Managers;
using static World;

/// <summary>One test a job of ../shared/jobs.md, through the plugin as the launcher starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Hover suffix that a board adds when the local player may open its editor; hover strings
    /// below are compared against it exactly.
    /// </summary>
    const string Draw = "\n[<color=yellow><b>E</b></color>] Draw";

    [Fact]
    public void StartAppliesPatchesAddsPiecesAndAValidateCommandAndTicks()
    {
        if (Game.Isolated()) return;
        Host();
        // The plugin must own a Harmony patch on ZNet.Awake, which shows its patches were applied
        // during Host.
        Assert.Contains(WhiteboardPlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), "Awake")).Owners);
        // Kinds run 1 to 3, and LegacyNames is indexed from 0, so kind k is looked up under
        // LegacyNames[k - 1]; each registered piece must carry the display name BoardSchema.Name
        // gives that kind.
        for (int kind = 1; kind <= 3; kind++) Assert.Equal(BoardSchema.Name(kind), PieceManager.Instance.GetPiece(BoardSchema.LegacyNames[kind - 1]).Piece.m_name);
        Terminal.TryRunCommand("chalkboard_validate");
        // The validate command writes a report into the validation folder, and only the last line
        // carries the overall verdict.
        Assert.StartsWith("PASS runtime smoke suite", File.ReadAllLines(Files("validation").Single()).Last());
        ZDO record = Record(Place(1, Near));
        // A value that does not decode as a board is written straight into the record; the
        // plugin's tick must put back the blank board, so the check polls rather than reading
        // once.
        record.Set(BoardSchema.DataKey, "tampered");
        Until(() => record.GetString(BoardSchema.DataKey) == BoardSchema.Blank);
    }

    [Fact]
    public void BuildGivesASignRecordWithKindTextAndBlankPixels()
    {
        if (Game.Isolated()) return;
        Host();
        GameObject board = Place(3, Near);
        ZDO record = Record(board);
        // A freshly built kind-3 board must be a plain sign prefab stamped with the current schema
        // version, kind 3, the sign text "Chalkboard" and the blank pixel string.
        Assert.Equal((BoardSchema.SignHash, BoardSchema.Version, 3, "Chalkboard", BoardSchema.Blank),
            (record.GetPrefab(), record.GetInt(BoardSchema.SchemaKey), BoardSchema.Kind(record), record.GetString(ZDOVars.s_text), record.GetString(BoardSchema.DataKey)));
        // GetPrefabName is not public, so it is reached by reflection; the view must report the
        // vanilla sign prefab.
        Assert.Equal("sign", AccessTools.Method(typeof(ZNetView), "GetPrefabName").Invoke(board.GetComponent<ZNetView>(), null));
    }

    [Fact]
    public void SeeAndHoverAMediumBoardAndAPlainSign()
    {
        if (Game.Isolated()) return;
        Host();
        GameObject board = Place(2, Near);
        Assert.Equal("Chalkboard (Medium)" + Draw, Hover());
        // A kind-2 board is drawn at 1.5 times the base width.
        Assert.Equal(1.5f, board.transform.localScale.x);
        BoardNetwork.SubmitPixel(Record(board).m_uid, BoardNetwork.NextRequest(), 3, 5);
        // The texture's rows run bottom-up while the board data's rows run top-down, so pixel (3,
        // 0) sits in the last texture row at (Height - 1) * Width + 3. Only the red channel is
        // compared against palette entry 5.
        Until(() => Drawn(board)[(BoardData.Height - 1) * BoardData.Width + 3].r == DrawingBoard.Palette[5].r);
        // Texture index 3 is the bottom row, which is board row Height - 1, and must still show
        // palette colour 0.
        Assert.Equal(DrawingBoard.Palette[0].r, Drawn(board)[3].r);
        Assert.True(Use());
        Assert.NotNull(Editor());

        // A plain sign placed from the same prefab must keep the vanilla hover text and must not
        // gain a DrawingBoard component.
        GameObject plain = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("sign"), new Vector3(0, 0, -2), Quaternion.identity);
        Record(plain).Set(ZDOVars.s_text, "Hi");
        Assert.Equal("\"Hi\"\n[<color=yellow><b>E</b></color>] Write", plain.GetComponent<Sign>().GetHoverText());
        Assert.Null(plain.GetComponent<DrawingBoard>());
    }

    [Fact]
    public void EditorOpensOnlyWhenNearAliveAndAllowedAndOnlyOnce()
    {
        if (Game.Isolated()) return;
        Host();
        Place(1, Near);
        // Each gate is tried alone: too far away, then dead, then inside a ward that does not list
        // the player. Use must fail each time and succeed only once all of them pass.
        Player.m_localPlayer.transform.position = new Vector3(0, 0, 8);
        Assert.False(Use());
        Player.m_localPlayer.transform.position = Vector3.zero;
        ZDO self = Record(Player.m_localPlayer.gameObject);
        self.Set(ZDOVars.s_dead, true);
        Assert.False(Use());
        self.Set(ZDOVars.s_dead, false);
        // A new PrivateArea with an empty permitted list covers the board, so the player is
        // refused until added.
        var ward = new GameObject("ward", typeof(Piece), typeof(PrivateArea)).GetComponent<PrivateArea>();
        Assert.False(Use());
        ward.m_permitted.Add(Player.m_localPlayer.GetPlayerID());
        Assert.True(Use());
        // A second Use while the editor is already open still reports success but must not create
        // a second DrawingEditor.
        Assert.True(Use());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<DrawingEditor>());
    }

    [Fact]
    public void DrawStrokesChalksEraserUndoWipeAndEscape()
    {
        if (Game.Isolated()) return;
        Host();
        ZDO record = Record(Place(1, Near));
        Use();
        Stroke(10, 10, 40, 10);
        // A stroke from (10,10) to (40,10) must paint all 31 pixels of that row, both ends
        // included, in colour 1.
        Assert.All(Enumerable.Range(10, 31), x => Assert.Equal(1, At(record, x, 10)));
        // The two clicks change the tool settings; the asserts below pin the result to a 5×5
        // square of colour 4 centred on (60,40).
        Click(3);
        Click(10);
        Stroke(60, 40);
        byte[] dab = Pixels(record);
        // i runs over 0..24, so i % 5 and i / 5 cover x 58..62 and y 38..42; (57,40), just outside
        // the square, stays 0.
        Assert.All(Enumerable.Range(0, 25), i => Assert.Equal(4, BoardData.Pixel(dab, 58 + i % 5, 38 + i / 5)));
        Assert.Equal(0, BoardData.Pixel(dab, 57, 40));
        // After these two clicks, the stroke at (60,40) clears only that pixel and leaves its
        // neighbour (59,40) at colour 4.
        Click(7);
        Click(8);
        Stroke(60, 40);
        Assert.Equal((0, 4), (At(record, 60, 40), At(record, 59, 40)));
        // Two undos take back the erase and the dab, and leave the first stroke at (20,10).
        Click(14);
        Click(14);
        Engine.Frame();
        Assert.Equal((0, 1), (At(record, 60, 40), At(record, 20, 10)));
        // Click 15 wipes the board; the blank string reaches the record only after the save goes
        // through, hence the poll.
        Click(15);
        Until(() => record.GetString(BoardSchema.DataKey) == BoardSchema.Blank);
        Escape();
        Until(() => Editor() == null);
    }

    [Fact]
    public void SubmittedSnapshotPaintsTheBoardAndTheEditorHearsTheOutcome()
    {
        if (Game.Isolated()) return;
        Host();
        GameObject board = Place(1, Near);
        Use();
        var snapshot = new byte[BoardData.ByteCount];
        BoardData.SetPixel(snapshot, 4, 4, 6);
        // Submit takes a revision and a full pixel array; the first submit, at revision 0, must
        // land in the record, in the editor's copy and in the texture.
        Board().Submit(0, snapshot);
        Assert.Equal(snapshot, Pixels(Record(board)));
        Assert.Equal(snapshot, Board().ReadPixels());
        // Pixel (4,4) sits in texture row Height - 5 because the rows are flipped; only the green
        // channel is compared.
        Assert.Equal(DrawingBoard.Palette[6].g, Drawn(board)[(BoardData.Height - 5) * BoardData.Width + 4].g);
        Assert.Equal(Kept, Status());
        Board().Submit(0, new byte[BoardData.ByteCount]);
        // After these two submits the editor must show the refusal and still hold the first
        // snapshot. The second array is all 0xFF, so every nibble is 15, outside the eight
        // colours.
        Board().Submit(1, Enumerable.Repeat((byte)0xFF, BoardData.ByteCount).ToArray());
        Assert.Equal(Refused, Status());
        Assert.Equal(snapshot, Board().ReadPixels());
    }

    [Fact]
    public void MigrationBacksUpAndConvertsOldBoardsAndCommitsBeforeOpening()
    {
        if (Game.Isolated()) return;
        // Legacy runs in a separate Game so that the world folder holds old-style boards before
        // this host loads it.
        new Game().Call(nameof(Legacy), Folder);
        int port = Host();
        using (var backup = new BinaryReader(File.OpenRead(Assert.Single(Files("migration-backups")))))
            Assert.Equal(("ChalkboardMigrationBackupV2", 3), (backup.ReadString(), backup.ReadInt32()));
        ZDO[] boards = UnityEngine.Object.FindObjectsOfType<DrawingBoard>().Select(b => Record(b.gameObject)).OrderBy(BoardSchema.Kind).ToArray();
        Assert.Equal(3, boards.Length);
        for (int kind = 1; kind <= 3; kind++) {
            // The migrated boards are sorted by kind. Each must be a sign with its kind and a
            // revision of 10 × kind, except kind 3, which sits at int.MaxValue so that the check
            // below can show it cannot advance.
            Assert.Equal((BoardSchema.SignHash, kind, kind == 3 ? int.MaxValue : 10 * kind), (boards[kind - 1].GetPrefab(), BoardSchema.Kind(boards[kind - 1]), boards[kind - 1].GetInt(BoardSchema.RevisionKey)));
            Assert.Equal(kind, At(boards[kind - 1], kind, kind));
        }
        // A save number of 1 shows the world was saved once before any peer could join.
        Assert.Equal(1u, SaveSystem.GetSaveNumber());
        new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
        // At revision int.MaxValue a pixel edit must be refused: the revision and pixel (0,0) both
        // stay unchanged.
        BoardNetwork.SubmitPixel(boards[2].m_uid, BoardNetwork.NextRequest(), 0, 1);
        Assert.Equal((int.MaxValue, 0), (boards[2].GetInt(BoardSchema.RevisionKey), At(boards[2], 0, 0)));
    }

    [Fact]
    public void HeadlessValidationSeedsAWorldAndVerifiesItAfterARestart()
    {
        // The first run seeds a world and the second reopens the same world.db and verifies it, so
        // the two runs must share Folder and run in this order.
        string[] runs = { "-chalkboard-world-seed", "-chalkboard-world-verify" };
        for (int run = 0; run < runs.Length; run++) {
            using Process launcher = Process.Start(new ProcessStartInfo("dotnet", $"example.dll -world {Path.Combine(Folder, "world.db")} -port {FreePort()} -nographics -chalkboard-validate {runs[run]}") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true });
            string[] report = null;
            // Polls every 100 ms for up to 60 seconds. Reports are sorted by name and the first
            // run of them is skipped, so run 1 reads only a report written after run 0's. A report
            // counts only once it has a PASS runtime or FAIL line; if none comes in time, report
            // stays null and the asserts below fail.
            for (var clock = Stopwatch.StartNew(); report == null && clock.Elapsed.TotalSeconds < 60; System.Threading.Thread.Sleep(100))
                report = Directory.Exists(Path.Combine(Folder, "BepInEx")) ? Files("validation").OrderBy(f => f).Skip(run).Select(File.ReadAllLines).FirstOrDefault(lines => lines.Any(line => line.StartsWith("PASS runtime") || line.StartsWith("FAIL"))) : null;
            launcher.StandardInput.Close();
            launcher.WaitForExit();
            Assert.StartsWith("PASS runtime smoke suite", report.Last());
            Assert.Contains(report, line => line.Contains(run == 0 ? "seeded board carries the pattern" : "came through the restart"));
        }
    }
}
