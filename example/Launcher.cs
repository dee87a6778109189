// The launcher: plays the game's and the BepInEx loader's part for the stand-in game in stubs/.
//   dotnet run --project example -- -world FILE [-port N] [-nographics] [-chalkboard-validate ...]
//   dotnet run --project example -- -connect HOST:PORT [-world FILE]
// It hosts the world kept in FILE (a dedicated server with -nographics, else with a local player) or
// joins a host, with BepInEx's config folder beside FILE; adds the plugin assembly's [BepInPlugin]
// classes as the loader does; then runs frames and passes each line typed on its input to the game's
// console. At the end of its input a host saves its world and the launcher stops.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

public static class Launcher
{
    public static void Main(string[] args)
    {
        Start(args);
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!lines.IsCompleted) {
            while (lines.TryTake(out string line)) Terminal.TryRunCommand(line);
            Engine.Frame();
            Thread.Sleep(16);
        }
        if (ZNet.instance.IsServer()) ZNet.instance.SaveWorld(true);
    }

    public static void Start(string[] args)
    {
        string Option(string name, string fallback) { int at = Array.IndexOf(args, name); return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback; }
        ZNet.m_world = Path.GetFullPath(Option("-world", "world.chalkboard"));
        ZNet.m_port = int.Parse(Option("-port", "2456"));
        ZNet.m_connect = Option("-connect", null);
        ZNet.m_dedicated = args.Contains("-nographics");
        Paths.ConfigPath = Path.Combine(Path.GetDirectoryName(ZNet.m_world), "BepInEx", "config");
        var loader = new GameObject("BepInEx_Manager");
        foreach (Type plugin in Assembly.Load("ValheimWhiteboard").GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() != null))
            loader.AddComponent(plugin);
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_Network").AddComponent<ZNet>();
    }
}
