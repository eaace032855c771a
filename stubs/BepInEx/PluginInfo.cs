// Stand-in for BepInEx.PluginInfo: a loaded plug-in's metadata and instance. Not the real BepInEx.
namespace BepInEx;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }

    public BaseUnityPlugin Instance { get; internal set; }

    public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
}
