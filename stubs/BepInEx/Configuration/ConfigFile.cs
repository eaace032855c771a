// Stand-in for BepInEx.Configuration.ConfigFile: binds settings to a plain "[Section]" /
// "Key = value" text file, keeps unbound keys as orphans and writes them back on save. Not the real
// BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath))
        {
            Reload();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    // Private like the real one; callers reach it by reflection.
    private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

    public int Count => _entries.Count;

    public ICollection<ConfigDefinition> Keys => _entries.Keys;

    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

    public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (_entries.TryGetValue(configDefinition, out var existing))
        {
            return (ConfigEntry<T>)existing;
        }
        if (!ConfigEntryBase.Supports(typeof(T)))
        {
            throw new ArgumentException("Config type " + typeof(T).Name + " is not supported.");
        }
        var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
        if (OrphanedEntries.TryGetValue(configDefinition, out var text))
        {
            entry.Load(text);
            OrphanedEntries.Remove(configDefinition);
        }
        _entries[configDefinition] = entry;
        if (SaveOnConfigSet)
        {
            Save();
        }
        return entry;
    }

    // Values for bound keys go to their entries (raising change events); the rest become orphans.
    public void Reload()
    {
        // This stub has no ConfigReloaded event. BepInEx raises that event once a reload finishes,
        // so here only each bound entry's SettingChanged signals reloaded values.
        OrphanedEntries.Clear();
        var section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            var split = line.IndexOf('=');
            if (split < 0)
            {
                continue;
            }
            var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
            var value = line.Substring(split + 1).Trim();
            if (_entries.TryGetValue(definition, out var entry))
            {
                entry.SetSerializedValue(value);
            }
            else
            {
                OrphanedEntries[definition] = value;
            }
        }
    }

    public void Save()
    {
        var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
        foreach (var entry in _entries.Values)
        {
            var text = SectionText(sections, entry.Definition.Section);
            if (entry.Description.Description.Length > 0)
            {
                foreach (var line in entry.Description.Description.Split('\n'))
                {
                    text.Append("## ").AppendLine(line.TrimEnd('\r'));
                }
            }
            // Each entry is written as its description lines, then "Key = value". BepInEx also
            // writes "# Setting type:" and "# Default value:" lines above the key, and this stub
            // leaves them out.
            text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
        }
        foreach (var orphan in OrphanedEntries)
        {
            SectionText(sections, orphan.Key.Section).Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
        }
        var file = new StringBuilder();
        foreach (var section in sections)
        {
            file.Append('[').Append(section.Key).AppendLine("]").Append(section.Value);
        }
        var folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        File.WriteAllText(ConfigFilePath, file.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet)
        {
            Save();
        }
    }

    private static StringBuilder SectionText(SortedDictionary<string, StringBuilder> sections, string name)
    {
        if (!sections.TryGetValue(name, out var text))
        {
            text = new StringBuilder();
            sections[name] = text;
        }
        return text;
    }
}
