// Stand-in for the Jotunn framework: cloned pieces, console commands, the GUI builders, and the
// network compatibility rules of its mod modules.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Configs
{
    public class PieceConfig { public string Name; public string PieceTable; }
}

namespace Jotunn.Entities
{
    /// <summary>A piece made from a clone of a vanilla prefab.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab.GetComponent<Piece>();
            // Only the name is taken from the config here; Jotunn's CustomPiece applies the rest
            // of it, such as the piece table and the requirements.
            Piece.m_name = config.Name;
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        GameObject container;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : ZNetScene.instance?.GetPrefab(name);
        /// <summary>The clone stays inactive, as prefabs do.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (container == null) { container = new GameObject("_JotunnPrefabs"); container.SetActive(false); }
            // When the base name is not found, the original is null and the copy throws here,
            // whereas Jotunn logs a warning and returns null.
            GameObject clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), container.transform);
            clone.name = name;
            return prefabs[name] = clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        readonly Dictionary<string, Entities.CustomPiece> pieces = new Dictionary<string, Entities.CustomPiece>();
        public void AddPiece(Entities.CustomPiece piece) => pieces[piece.PiecePrefab.name] = piece;
        public Entities.CustomPiece GetPiece(string name) => pieces.TryGetValue(name, out Entities.CustomPiece piece) ? piece : null;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        public void AddConsoleCommand(Entities.ConsoleCommand command) => Terminal.commands[command.Name] = command.Run;
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public readonly Font NorseBold = new Font { name = "Norsebold" }, AveriaSerif = new Font { name = "AveriaSerifLibre-Regular" }, AveriaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };
        /// <summary>The stand-in game has no player controls to block.</summary>
        public static void BlockInput(bool block) { }
        /// <summary>
        /// Headless is read here from a -nographics command-line argument; Jotunn checks whether
        /// the graphics device type is Null.
        /// </summary>
        public static bool IsHeadless() => Environment.GetCommandLineArgs().Contains("-nographics");

        static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] types)
        {
            var created = new GameObject(name, new[] { typeof(RectTransform) }.Concat(types).ToArray());
            created.transform.SetParent(parent, false);
            var rect = (RectTransform)created.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return created;
        }
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject created = Create("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text label = created.GetComponent<Text>();
            // The outline, outline colour and content size fitter arguments are ignored here,
            // while Jotunn adds Outline and ContentSizeFitter components when they are asked for.
            label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
            return created;
        }
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject created = Create("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, created.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, 0, 0, false);
            return created;
        }
        /// <summary>
        /// draggable is ignored and only a plain Image is added, whereas Jotunn gives the panel its
        /// wood sprite and, when draggable is true, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0, bool draggable = true) =>
            Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }

    /// <summary>A mod as the version check sees it.</summary>
    internal sealed class ModModule
    {
        public readonly string GUID, Name;
        public readonly Version Version;
        public readonly CompatibilityLevel Level;
        public readonly VersionStrictness Strictness;
        public ModModule(string guid, string name, Version version, CompatibilityLevel level, VersionStrictness strictness) { GUID = guid; Name = name; Version = version; Level = level; Strictness = strictness; }
        public ModModule(BepInPlugin plugin, NetworkCompatibilityAttribute compatibility) : this(plugin.GUID, plugin.Name, plugin.Version, compatibility.EnforceModOnClients, compatibility.EnforceSameVersion) { }
        public bool IsNeededOnServer() => Level == CompatibilityLevel.EveryoneMustHaveMod || Level == CompatibilityLevel.ServerMustHaveMod;
        public bool IsNeededOnClient() => Level == CompatibilityLevel.EveryoneMustHaveMod || Level == CompatibilityLevel.ClientMustHaveMod;
    }

    internal sealed class ModuleVersionData
    {
        public readonly List<ModModule> Modules;
        public ModuleVersionData(List<ModModule> modules) { Modules = modules; }
        public ModuleVersionData(ZPackage package)
        {
            Modules = new List<ModModule>();
            for (int count = package.ReadInt(); count > 0; count--)
                Modules.Add(new ModModule(package.ReadString(), package.ReadString(), new Version(package.ReadString()), (CompatibilityLevel)package.ReadInt(), (VersionStrictness)package.ReadInt()));
        }
        public ZPackage ToZPackage()
        {
            var package = new ZPackage();
            package.Write(Modules.Count);
            foreach (ModModule module in Modules) { package.Write(module.GUID); package.Write(module.Name); package.Write(module.Version.ToString()); package.Write((int)module.Level); package.Write((int)module.Strictness); }
            return package;
        }
    }

    internal static class ModCompatibility
    {
        /// <summary>
        /// A client may join when it has every module that clients need, each in a version that the
        /// host's module accepts by its strictness, and no module that the host needs but lacks.
        /// </summary>
        static bool CompareVersionData(ModuleVersionData server, ModuleVersionData client)
        {
            foreach (ModModule module in server.Modules) {
                ModModule other = client.Modules.FirstOrDefault(m => m.GUID == module.GUID);
                if (other == null ? module.IsNeededOnClient() : !SameVersion(module, other)) return false;
            }
            return client.Modules.All(module => !module.IsNeededOnServer() || server.Modules.Any(m => m.GUID == module.GUID));
        }
        static bool SameVersion(ModModule server, ModModule client) =>
            server.Strictness < VersionStrictness.Major || server.Version.Major == client.Version.Major
            && (server.Strictness < VersionStrictness.Minor || server.Version.Minor == client.Version.Minor
            && (server.Strictness < VersionStrictness.Patch || server.Version.Build == client.Version.Build));
    }
}
