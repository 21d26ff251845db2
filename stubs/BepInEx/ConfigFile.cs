// Stand-in for BepInEx 5's ConfigFile (a plug-in's .cfg settings file; not BepInEx's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Bound settings of one .cfg file. The file is plain text: "[Section]" headers, "Key = Value"
    /// lines, and "#" comment lines ("## " for descriptions). Values read from the file but not
    /// bound yet are kept as orphans; Bind claims them and Save writes them back unchanged.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), every Bind and every changed value rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public int Count
        {
            get { lock (_ioLock) return _entries.Count; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry bound to the key, or binds a new one whose value comes from the file
        /// (an orphan) or else from the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx also throws ArgumentException when TomlTypeConverter has no converter for T;
            // this stub binds a setting of any type.
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (configDescription?.AcceptableValues != null && !configDescription.AcceptableValues.ValueType.IsAssignableFrom(typeof(T)))
                throw new ArgumentException("The acceptable values do not fit the setting type " + typeof(T).Name + ".");
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        "Setting " + configDefinition + " is already bound with type " + existing.SettingType.Name + ".");
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Unbinds a setting; Save no longer writes it.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.Remove(key);
        }

        public void Clear()
        {
            lock (_ioLock) _entries.Clear();
        }

        /// <summary>Re-reads the file: bound entries take the stored text, the rest become orphans.</summary>
        public void Reload()
        {
            // BepInEx raises the file's ConfigReloaded event after reading; this stub raises no
            // event.
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    if (separator < 1 || section.Length == 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, separator).Trim());
                    string value = line.Substring(separator + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
        }

        /// <summary>Writes every bound entry and orphan, grouped by section, to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                using (var writer = new StringWriter(text))
                {
                    writer.NewLine = "\n";
                    if (_owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                        writer.WriteLine();
                    }
                    var all = _entries.Select(pair => new { pair.Key, Entry = pair.Value, Text = pair.Value.GetSerializedValue() })
                        .Concat(_orphans.Select(pair => new { pair.Key, Entry = (ConfigEntryBase)null, Text = pair.Value }));
                    foreach (var section in all.GroupBy(item => item.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section.OrderBy(item => item.Key.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + item.Text);
                        }
                        writer.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedSetting)
        {
            // BepInEx also raises the file's SettingChanged event with the changed entry after
            // saving; this stub only saves.
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
