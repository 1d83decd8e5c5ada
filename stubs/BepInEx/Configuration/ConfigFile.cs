// Stand-in for the BepInEx mod loader (BepInEx.Configuration.ConfigFile): a plain loader's .cfg settings file, not the real one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// A settings file on disk. Values read from the file are kept as text until a setting is bound;
/// text never bound is written back unchanged.
/// </summary>
public class ConfigFile
{
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private readonly List<ConfigEntryBase> _bindOrder = new();
    // Read from the file but not bound (yet); the list keeps the file's order.
    private readonly Dictionary<ConfigDefinition, string> _orphans = new();
    private readonly List<ConfigDefinition> _orphanOrder = new();
    private bool _reloading;

    /// <summary>Opens the file at <paramref name="configPath"/>: reads it if it exists, else writes it if <paramref name="saveOnInit"/>.</summary>
    public ConfigFile(string configPath, bool saveOnInit)
    {
        if (configPath == null) { throw new ArgumentNullException(nameof(configPath)); }
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath))
        {
            foreach (KeyValuePair<ConfigDefinition, string> pair in ReadFile())
            {
                AddOrphan(pair.Key, pair.Value);
            }
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    /// <summary>When true (the default), binding a setting or changing a value writes the file.</summary>
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>The bound settings, in bind order.</summary>
    public IEnumerable<ConfigDefinition> Keys => _bindOrder.Select(e => e.Definition).ToArray();

    /// <summary>
    /// Binds a setting and returns its entry; binding it again returns the same entry. The value comes
    /// from the file when there (an unreadable value leaves the default), else the default.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!ValueConverter.Supports(typeof(T)))
        {
            throw new ArgumentException("Type " + typeof(T).Name + " cannot be stored in a settings file.");
        }
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
        {
            return existing as ConfigEntry<T> ?? throw new ArgumentException("Setting " + definition
                + " is already bound with type " + existing.SettingType.Name + ", not " + typeof(T).Name + ".");
        }

        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(string.Empty));
        if (_orphans.TryGetValue(definition, out string text))
        {
            _orphans.Remove(definition);
            _orphanOrder.Remove(definition);
            if (ValueConverter.TryParse(text, typeof(T), out object value))
            {
                entry.SetInitialValue(value);
            }
            else
            {
                LoaderLog.Warning("Config value of setting \"" + definition + "\" could not be read, the default is used: \"" + text + "\"");
            }
        }
        _entries.Add(definition, entry);
        _bindOrder.Add(entry);

        if (SaveOnConfigSet) { Save(); }
        return entry;
    }

    /// <summary>Writes every setting, bound and unbound, to the file.</summary>
    public void Save()
    {
        string directory = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }

        var text = new StringBuilder();
        text.Append("## Settings file ").Append(Path.GetFileName(ConfigFilePath)).Append('\n');
        IEnumerable<string> sections = _bindOrder.Select(e => e.Definition.Section)
            .Concat(_orphanOrder.Select(d => d.Section))
            .Distinct(StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.Append('\n').Append('[').Append(section).Append("]\n");
            foreach (ConfigEntryBase entry in _bindOrder.Where(e => e.Definition.Section == section))
            {
                text.Append('\n');
                if (entry.Description.Description.Length > 0)
                {
                    foreach (string line in entry.Description.Description.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                    {
                        text.Append("## ").Append(line).Append('\n');
                    }
                }
                text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                text.Append("# Default value: ").Append(ValueConverter.ToText(entry.DefaultValue, entry.SettingType)).Append('\n');
                if (entry.Description.AcceptableValues != null)
                {
                    text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                }
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
            }
            foreach (ConfigDefinition orphan in _orphanOrder.Where(d => d.Section == section))
            {
                text.Append('\n').Append(orphan.Key).Append(" = ").Append(_orphans[orphan]).Append('\n');
            }
        }
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Reads the file again. Bound settings whose value there differs take it (raising their
    /// SettingChanged events, without saving).
    /// </summary>
    public void Reload()
    {
        List<KeyValuePair<ConfigDefinition, string>> values = ReadFile();
        _orphans.Clear();
        _orphanOrder.Clear();
        foreach (KeyValuePair<ConfigDefinition, string> pair in values.Where(p => !_entries.ContainsKey(p.Key)))
        {
            AddOrphan(pair.Key, pair.Value);
        }

        _reloading = true;
        try
        {
            foreach (KeyValuePair<ConfigDefinition, string> pair in values)
            {
                if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(pair.Value);
                }
            }
        }
        finally
        {
            _reloading = false;
        }
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet && !_reloading) { Save(); }
    }

    private void AddOrphan(ConfigDefinition definition, string value)
    {
        if (!_orphans.ContainsKey(definition)) { _orphanOrder.Add(definition); }
        _orphans[definition] = value;
    }

    // "[Section]" lines open a section, "Key = value" lines give values (last one wins); lines
    // starting with '#', blank lines and lines that name nothing valid are skipped.
    private List<KeyValuePair<ConfigDefinition, string>> ReadFile()
    {
        var values = new List<KeyValuePair<ConfigDefinition, string>>();
        var positions = new Dictionary<ConfigDefinition, int>();
        string section = null;
        foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#') { continue; }
            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals <= 0 || section == null) { continue; }
            ConfigDefinition definition;
            try
            {
                definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
            }
            catch (ArgumentException)
            {
                continue;
            }
            var pair = new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(equals + 1).Trim());
            if (positions.TryGetValue(definition, out int index)) { values[index] = pair; }
            else
            {
                positions[definition] = values.Count;
                values.Add(pair);
            }
        }
        return values;
    }
}
