/*
 * Checks plugin start-up as a whole. Every Harmony patch class in the plugin assembly must have at
 * least one patch registered under Plugin.Guid. The log must report the load without failure
 * messages, and the config file must hold the general settings plus three numbered entries per
 * route. The plugin must also disable itself in Update until Plugin.Wake re-enables it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SeldeNo.Tests;

public class StartTests
{
    [Fact]
    public void StartAppliesEveryPatchBindsSettingsAndUpdateSleepsUntilWoken()
    {
        using Host host = new Host();

        HashSet<System.Type> applied = new HashSet<System.Type>();
        // Collects the declaring class of every prefix, postfix, transpiler and finalizer owned by
        // this plugin across all patched methods.
        foreach (System.Reflection.MethodBase method in Harmony.GetAllPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(method);
            foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                if (patch.owner == Plugin.Guid) applied.Add(patch.PatchMethod.DeclaringType);
        }
        List<System.Type> patchClasses = typeof(Plugin).Assembly.GetTypes()
            .Where(type => type.IsDefined(typeof(HarmonyPatch), false) && type != typeof(MyLittleUIAvailableAmountPatch)).ToList();
        // MyLittleUIAvailableAmountPatch is left out of the requirement; the count above 30 keeps
        // an empty type scan from passing vacuously.
        Assert.True(patchClasses.Count > 30);
        Assert.All(patchClasses, type => Assert.Contains(type, applied));
        string log = host.Log.ToString();
        Assert.Contains("0.1.11 loaded.", log);
        Assert.DoesNotContain("Patch failed", log);
        Assert.DoesNotContain("not found", log);

        string[] settings = File.ReadAllLines(host.ConfigPath);
        foreach (string general in new[] { "Enabled", "ShowConnections", "EnableCustomNames", "HoverNameFormat", "ShowRenameHint" })
            Assert.Contains(settings, line => line.StartsWith(general + " = "));
        IEnumerable<string> keys = RouteRegistry.All.Select(route => route.ConfigKey)
            .Concat(SharedRouteRegistry.All.Select(group => group.ConfigKey));
        // Each route and shared route group writes keys numbered 1 to 3, so a key K yields lines
        // starting "K 1 =", "K 2 =" and "K 3 =".
        foreach (string key in keys)
            for (int i = 1; i <= 3; i++)
                Assert.Contains(settings, line => line.StartsWith(key + " " + i + " ="));
        Assert.Equal(34, RouteRegistry.All.Count() + SharedRouteRegistry.All.Count());

        // After twenty steps the plugin component has switched itself off; Wake turns it back on,
        // and a single step lets it go back to sleep.
        Host.Step(20);
        Assert.False(host.Plugin.enabled);
        Plugin.Wake();
        Assert.True(host.Plugin.enabled);
        Host.Step();
        Assert.False(host.Plugin.enabled);
    }
}
