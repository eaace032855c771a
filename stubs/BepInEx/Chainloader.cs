// Stand-in for BepInEx.Bootstrap.Chainloader: only the table of loaded plug-ins by GUID, filled by
// BaseUnityPlugin's constructor (a host may add entries too). Nothing is loaded from disk. Not the
// real BepInEx.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
}
