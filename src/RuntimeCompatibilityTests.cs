/*
 * Checks, through Jotunn's own internal types reached by reflection, that the plugin's declared
 * network compatibility behaves as intended. It builds a ModModule from the plugin's BepInPlugin
 * and NetworkCompatibility attributes. It then wraps modules in ModuleVersionData lists and feeds
 * server/client pairs to CompareVersionData. Each outcome is reported through the check callback
 * supplied by the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace ValheimWhiteboard;

internal static class RuntimeCompatibilityTests
{
    public static void Run(Action<bool, string> check)
    {
        // Invoke Jotunn's own ModModule/ModCompatibility members, not a copied
        // comparison policy.
        BepInPlugin plugin = (BepInPlugin)Attribute.GetCustomAttribute(typeof(WhiteboardPlugin), typeof(BepInPlugin));
        NetworkCompatibilityAttribute network = (NetworkCompatibilityAttribute)Attribute.GetCustomAttribute(typeof(WhiteboardPlugin), typeof(NetworkCompatibilityAttribute));
        Assembly jotunn = typeof(Main).Assembly;
        // GetType with true throws if Jotunn lacks the type, so a renamed internal fails the run
        // instead of passing vacuously.
        Type moduleType = jotunn.GetType("Jotunn.Utils.ModModule", true);
        Type dataType = jotunn.GetType("Jotunn.Utils.ModuleVersionData", true);
        Type listType = typeof(List<>).MakeGenericType(moduleType);
        object module = AccessTools.Constructor(moduleType, new[] { typeof(BepInPlugin), typeof(NetworkCompatibilityAttribute) }, false).Invoke(new object[] { plugin, network });
        bool needed(string name) => (bool)AccessTools.Method(moduleType, name).Invoke(module, null);
        check(needed("IsNeededOnServer") && !needed("IsNeededOnClient"), "actual Jotunn module declares host required and client optional");

        MethodInfo compare = AccessTools.Method(jotunn.GetType("Jotunn.Utils.ModCompatibility", true), "CompareVersionData");
        // Builds a ModuleVersionData from any number of modules. An empty call stands for a client
        // without the mod.
        object data(params object[] modules)
        {
            IList values = (IList)Activator.CreateInstance(listType);
            foreach (object value in modules)
            {
                values.Add(value);
            }

            return AccessTools.Constructor(dataType, new[] { listType }, false).Invoke(new object[] { values });
        }

        bool compatible(object server, object client)
        {
            // CompareVersionData is static, hence the null target; the server data is always the
            // first argument.
            return (bool)compare.Invoke(null, new object[] { server, client });
        }

        object host = data(module);
        object absentClient = data();
        check(compatible(host, absentClient), "actual Jotunn version comparison allows absent client chalkboard module");
        check(!compatible(absentClient, host), "actual Jotunn version comparison rejects missing host chalkboard module");
        // These client modules use the plugin's GUID and name with ServerMustHaveMod and Minor
        // strictness, so only the version differs between cases.
        check(!compatible(host, data(moduleVersion("0.4.1"))), "actual Jotunn version comparison rejects old custom-prefab clients");
        check(!compatible(host, data(moduleVersion("0.5.0"))), "actual Jotunn version comparison rejects older snapshot protocol clients");
        check(compatible(host, data(moduleVersion("0.6.1"))), "actual Jotunn minor policy allows compatible patch versions");

        ZPackage package = (ZPackage)AccessTools.Method(dataType, "ToZPackage").Invoke(host, null);
        package.SetPos(0);
        object parsed = AccessTools.Constructor(dataType, new[] { typeof(ZPackage) }, false).Invoke(new object[] { package });
        check(compatible(host, parsed), "actual Jotunn version package roundtrip preserves compatibility");

        // A local function may be declared after the lines that call it; it builds a client module
        // with the given version.
        object moduleVersion(string version)
        {
            return AccessTools.Constructor(moduleType, new[] { typeof(string), typeof(string), typeof(Version), typeof(CompatibilityLevel), typeof(VersionStrictness) }, false).Invoke(new object[] { plugin.GUID, plugin.Name, new Version(version), CompatibilityLevel.ServerMustHaveMod, VersionStrictness.Minor });
        }
    }
}
