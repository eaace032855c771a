/*
 * Binds the plug-in's settings to a ConfigFile and hands the entries back to the rest of the
 * plug-in. Bind must run before any keyword helper, because it stores the file in File and every
 * helper binds through that field. The four keyword helpers differ only in the section name they
 * pass. Each one delegates to BindKeywords, which always yields three string entries in key order.
 */
using BepInEx.Configuration;

namespace SeldeNo
{
    /// <summary>
    /// The plug-in's settings: the general switches and, per route or shared group, three chest
    /// keywords in that kind's own section under the keys "&lt;configKey&gt; 1" to "&lt;configKey&gt; 3".
    /// </summary>
    internal static class ModConfig
    {
        private const string General = "General";

        /// <summary>
        /// Set only by Bind and null until then. BindKeywords reads it, so keywords can be bound
        /// after the general switches.
        /// </summary>
        internal static ConfigFile File;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowConnections;
        internal static ConfigEntry<bool> EnableCustomNames;
        internal static ConfigEntry<ChestNameHover> HoverNameFormat;
        internal static ConfigEntry<bool> ShowRenameHint;

        internal static void Bind(ConfigFile file)
        {
            File = file;
            Enabled = file.Bind(General, "Enabled", true, "Use materials from chests named for a station, build tool or refill route.");
            ShowConnections = file.Bind(General, "ShowConnections", true, "Show beams between a station and the chests that serve it.");
            EnableCustomNames = file.Bind(General, "EnableCustomNames", true, "Rename chests with alt+use when no other renamer is installed.");
            HoverNameFormat = file.Bind(General, "HoverNameFormat", ChestNameHover.CustomNameThenType, "How a named chest shows its name on hover.");
            ShowRenameHint = file.Bind(General, "ShowRenameHint", true, "Show the rename key in a chest's hover text.");
        }

        internal static ConfigEntry<string>[] BindStationKeywords(string configKey, string[] defaults)
        {
            return BindKeywords("Station Keywords", configKey, defaults);
        }

        internal static ConfigEntry<string>[] BindToolKeywords(string configKey, string[] defaults)
        {
            return BindKeywords("Tool Keywords", configKey, defaults);
        }

        internal static ConfigEntry<string>[] BindRefillKeywords(string configKey, string[] defaults)
        {
            return BindKeywords("Refill Keywords", configKey, defaults);
        }

        internal static ConfigEntry<string>[] BindSharedKeywords(string configKey, string[] defaults)
        {
            return BindKeywords("Shared Keywords", configKey, defaults);
        }

        private static ConfigEntry<string>[] BindKeywords(string section, string configKey, string[] defaults)
        {
            // There are always three slots, whatever the length of defaults. Defaults beyond the
            // third are never read.
            ConfigEntry<string>[] entries = new ConfigEntry<string>[3];
            for (int i = 0; i < entries.Length; i++)
            {
                // A null defaults array, a missing slot or a null element each become an empty
                // string. For example, defaults {"forge"} gives "forge", "", "".
                string value = defaults != null && i < defaults.Length ? defaults[i] ?? "" : "";
                // With configKey "Forge" the keys are "Forge 1", "Forge 2" and "Forge 3". Binding
                // a section and key already bound returns the existing entry, so a second call
                // with the same configKey gives back the same three entries.
                entries[i] = File.Bind(section, configKey + " " + (i + 1), value,
                    "A chest whose name contains this keyword serves " + configKey + ".");
            }
            return entries;
        }
    }
}
