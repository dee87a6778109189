using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Jotunn.Managers;
using UnityEngine.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One running game, as a new process would have it: the stand-in game, the plugin, the launcher
/// and these tests loaded afresh, so that the game's static state starts anew. Harmony is shared;
/// it patches each game's own copies.
/// </summary>
sealed class Game : AssemblyLoadContext
{
    static readonly string[] Own = { "Stubs", "ValheimWhiteboard", "example", "tests" };
    protected override Assembly Load(AssemblyName name) => Array.IndexOf(Own, name.Name) < 0 ? null : LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));

    /// <summary>
    /// Runs the calling test in a new game and returns true; in that game it returns false, so the
    /// test goes on there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Isolated()
    {
        if (GetLoadContext(typeof(Game).Assembly) != Default) return false;
        MethodBase test = new StackFrame(1).GetMethod();
        Type type = new Game().Tests.GetType(test.DeclaringType.FullName);
        Invoke(type.GetMethod(test.Name), Activator.CreateInstance(type));
        return true;
    }

    /// <summary>A second game that joins the host at the port as a client.</summary>
    public static Game Join(int port) { var game = new Game(); game.Call(nameof(World.Start), (object)new[] { "-connect", "127.0.0.1:" + port }); return game; }

    Assembly Tests => LoadFromAssemblyName(typeof(Game).Assembly.GetName());
    /// <summary>Calls a member of World in this game.</summary>
    public object Call(string method, params object[] args) => Invoke(Tests.GetType(nameof(World)).GetMethod(method), null, args);
    static object Invoke(MethodInfo method, object target, params object[] args)
    {
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
}

/// <summary>What a test does in its game, started as the launcher starts it.</summary>
static class World
{
    public static string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "chalkboard-tests", Guid.NewGuid().ToString("N"))).FullName;
    public const string Kept = "Your marks are kept automatically.", Refused = "Could not sync. Your marks are still here - Retry.";
    public static readonly Vector3 Near = new Vector3(0, 0, 2);
    /// <summary>The time each frame of Until takes here.</summary>
    public static float Step = 1f / 60;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Hosts the world in Folder on a free port and returns the port.</summary>
    public static int Host(params string[] options)
    {
        int port = FreePort();
        Start(options.Concat(new[] { "-port", port.ToString() }).ToArray());
        return port;
    }

    /// <summary>
    /// Leaves a world in the folder with a record on each of the three old prefabs: kind k has
    /// pixel (k, k) in colour k at revision 10k, kind 3 at int.MaxValue.
    /// </summary>
    public static void Legacy(string folder)
    {
        Folder = folder;
        Host("-nographics");
        for (int kind = 1; kind <= 3; kind++) {
            ZDO old = ZDOMan.instance.CreateNewZDO(Near, BoardSchema.LegacyNames[kind - 1].GetStableHashCode());
            var pixels = new byte[BoardData.ByteCount];
            BoardData.SetPixel(pixels, kind, kind, (byte)kind);
            old.Set(BoardSchema.DataKey, Convert.ToBase64String(pixels));
            old.Set(BoardSchema.RevisionKey, kind == 3 ? int.MaxValue : 10 * kind);
        }
        ZNet.instance.SaveWorld(true);
    }

    public static void Start(string[] options)
    {
        Launcher.Start(options.Concat(new[] { "-world", Path.Combine(Folder, "world.db") }).ToArray());
        Engine.Frame();
    }

    public static void Frame(float seconds) => Engine.Frame(seconds);
    public static long Uid() => ZNet.GetUID();
    public static bool Joined() => ZNet.instance.GetServerPeer() != null;

    /// <summary>Runs frames in this game alone until the named member of World gives true.</summary>
    public static void Alone(string member) => Until(() => (bool)typeof(World).GetMethod(member).Invoke(null, null));

    /// <summary>Runs frames here and in the other games until the condition holds.</summary>
    public static void Until(Func<bool> condition, params Game[] others)
    {
        for (int i = 0; i < 500 && !condition(); i++) {
            Engine.Frame(Step);
            foreach (Game other in others) other.Call(nameof(Frame), 1f / 60);
            Thread.Sleep(2);
        }
        Assert.True(condition());
    }

    public static GameObject Place(int kind, Vector3 at)
    {
        GameObject board = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(BoardSchema.LegacyNames[kind - 1]), at, Quaternion.identity);
        Engine.Frame();
        return board;
    }

    public static ZDO Record(GameObject gameObject) => gameObject.GetComponent<ZNetView>().GetZDO();
    public static byte[] Pixels(ZDO record) { Assert.True(BoardData.TryDecode(record.GetString(BoardSchema.DataKey), out byte[] pixels)); return pixels; }
    public static int At(ZDO record, int x, int y) => BoardData.Pixel(Pixels(record), x, y);
    public static Color32[] Drawn(GameObject board) => ((Texture2D)board.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "Drawing").sharedMaterial.mainTexture).GetPixels32();
    public static string[] Files(string folder) => Directory.GetFiles(Path.Combine(Folder, "BepInEx", "config", "ValheimChalkboard", folder));
    public static DrawingBoard Board() => UnityEngine.Object.FindObjectsOfType<DrawingBoard>().FirstOrDefault();
    public static DrawingEditor Editor() => UnityEngine.Object.FindObjectsOfType<DrawingEditor>().FirstOrDefault();
    public static string Status() => (string)AccessTools.Field(typeof(DrawingEditor), "status").GetValue(Editor());
    public static bool Ready() => BoardNetwork.Ready;
    public static bool Arrived() => Board() != null;
    public static string Hover() => Board().GetComponent<Sign>().GetHoverText();
    public static int Pixel(int x, int y) => BoardData.Pixel(Board().ReadPixels(), x, y);
    public static bool Use() => Board().GetComponent<Sign>().Interact(Player.m_localPlayer, false, false);
    public static void Retry() => ((Button)AccessTools.Field(typeof(DrawingEditor), "retry").GetValue(Editor())).onClick.Invoke();
    public static void Click(int button) => ((List<Button>)AccessTools.Field(typeof(DrawingEditor), "editingButtons").GetValue(Editor()))[button].onClick.Invoke();

    /// <summary>
    /// Presses on the slate at the first board pixel, drags through the others, one frame each,
    /// and lets go.
    /// </summary>
    public static void Stroke(params int[] xy)
    {
        var slate = (RectTransform)AccessTools.Field(typeof(DrawingEditor), "slate").GetValue(Editor());
        RectTransformUtility.ScreenPointToLocalPointInRectangle(slate, Vector2.zero, null, out Vector2 origin);
        Rect rect = slate.rect;
        Input.held.Add(KeyCode.Mouse0);
        for (int i = 0; i < xy.Length; i += 2) {
            Input.mousePosition = new Vector2(rect.xMin + (xy[i] + .5f) * rect.width / BoardData.Width, rect.yMax - (xy[i + 1] + .5f) * rect.height / BoardData.Height) - origin;
            Engine.Frame();
        }
        Input.held.Remove(KeyCode.Mouse0);
        Engine.Frame();
    }

    /// <summary>Takes the board's record over and writes other pixels into it, as a cheating client might.</summary>
    public static void Tamper()
    {
        ZDO record = Record(Board().gameObject);
        record.SetOwner(ZNet.GetUID());
        record.Set(BoardSchema.DataKey, Convert.ToBase64String(Enumerable.Repeat((byte)0x11, BoardData.ByteCount).ToArray()));
    }

    /// <summary>Leaves the session and joins it again under the same uid.</summary>
    public static void Reconnect()
    {
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        Engine.Frame();
        new GameObject("_Network").AddComponent<ZNet>();
    }

    public static void SendPixel(long user, uint id, int index) => ZRoutedRpc.instance.InvokeRoutedRPC(BoardNetwork.Host, BoardNetwork.Pixel, new ZDOID(user, id), 1, index, 1);
    public static void SelfAnswer(long user, uint id) => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), BoardNetwork.PixelResult, new ZDOID(user, id), 0, true, 1, "6:2");

    public static void Escape() { Input.held.Add(KeyCode.Escape); Engine.Frame(); Input.held.Remove(KeyCode.Escape); Engine.Frame(); }
}
