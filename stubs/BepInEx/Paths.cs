// Stand-in for BepInEx.Paths: folder locations, settable by the host here since there is no game
// install to derive them from. Not the real BepInEx.
using System.IO;

namespace BepInEx;

public static class Paths
{
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

    public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
}
