// Stand-in for BepInEx.BaseUnityPlugin: a MonoBehaviour that, when constructed, gets its logger,
// config file and plug-in info from its [BepInPlugin] attribute and registers itself with the
// Chainloader. Not the real BepInEx.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        if (metadata == null)
        {
            throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
        }
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        Info = new PluginInfo { Metadata = metadata, Instance = this };
        Chainloader.PluginInfos[metadata.GUID] = Info;
    }

    // Public rather than protected: the plug-in reads it through a BaseUnityPlugin-typed cast, which
    // C# allows only for an accessible member.
    public ManualLogSource Logger { get; }

    public ConfigFile Config { get; }

    public PluginInfo Info { get; }
}
