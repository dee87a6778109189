using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimWhiteboard
{
    /// <summary>
    /// Host required and client optional: RuntimeCompatibilityTests checks that, and its version
    /// checks hold only for 0.6.x.
    /// </summary>
    [BepInPlugin(Guid, "ValheimChalkboard", "0.6.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ServerMustHaveMod, VersionStrictness.Minor)]
    public sealed class WhiteboardPlugin : BaseUnityPlugin
    {
        public const string Guid = "evnelia.valheim.whiteboard";
        static WhiteboardPlugin instance;
        bool validated;

        public static void LogInfo(string message) => instance.Logger.LogInfo(message);
        public static void LogError(string message) => instance.Logger.LogError(message);

        void Awake()
        {
            instance = this;
            new Harmony(Guid).PatchAll(typeof(BoardPatches).Assembly);
            LogInfo("Harmony patches applied under " + Guid);
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            CommandManager.Instance.AddConsoleCommand(new ValidateCommand());
        }

        /// <summary>
        /// Each board is a clone of the vanilla sign, so Sign, recipe and colliders stay those of the
        /// sign; its BoardTemplate names the kind.
        /// </summary>
        void AddPieces()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            for (int kind = 1; kind <= 3; kind++) {
                var piece = new CustomPiece(BoardSchema.LegacyNames[kind - 1], "sign", new PieceConfig { Name = BoardSchema.Name(kind), PieceTable = "Hammer" });
                piece.PiecePrefab.AddComponent<BoardTemplate>().Kind = kind;
                PieceManager.Instance.AddPiece(piece);
                LogInfo("Added piece " + BoardSchema.Name(kind));
            }
        }

        /// <summary>
        /// A headless server has no console, so a validation asked for on its command line starts
        /// here, once, as soon as the boards are ready.
        /// </summary>
        void Update()
        {
            BoardNetwork.Tick();
            if (validated || !BoardNetwork.Ready || !GUIManager.IsHeadless() || Array.IndexOf(Environment.GetCommandLineArgs(), "-chalkboard-validate") < 0) return;
            validated = true;
            RuntimeSmokeTests.Run();
        }

        sealed class ValidateCommand : ConsoleCommand
        {
            public override string Name => "chalkboard_validate";
            public override string Help => "Runs the chalkboard runtime checks on this host world and writes a report";
            public override void Run(string[] args)
            {
                try { Terminal.Print(RuntimeSmokeTests.Run()); }
                catch (InvalidOperationException exception) { Terminal.Print(exception.Message); }
            }
        }
    }
}
