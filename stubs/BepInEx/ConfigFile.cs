// Stand-in for BepInEx: a .cfg settings file, its bound entries (in bind order) and the values read from disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _bindOrder = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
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

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// No check is made that T is a type the settings file can store. BepInEx's Bind throws
        /// ArgumentException for unsupported types.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }

                    // A key already bound with another type throws InvalidOperationException here.
                    // BepInEx casts the existing entry instead, so there the error is an
                    // InvalidCastException.
                    throw new InvalidOperationException("Setting " + configDefinition + " is already bound as " + existing.SettingType.Name);
                }

                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(configDefinition, entry);
                _bindOrder.Add(entry);
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    entry.ApplySerialized(text, false);
                    _orphans.Remove(configDefinition);
                }

                if (SaveOnConfigSet)
                {
                    Save();
                }

                return entry;
            }
        }

        /// <summary>
        /// Reload is private here and runs only from the constructor. BepInEx makes it public and
        /// raises its ConfigReloaded event afterwards.
        /// </summary>
        private void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                if (!File.Exists(ConfigFilePath))
                {
                    return;
                }

                List<KeyValuePair<ConfigDefinition, string>> read = new List<KeyValuePair<ConfigDefinition, string>>();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#')
                    {
                        continue;
                    }

                    if (line[0] == '[' && line[line.Length - 1] == ']')
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        read.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(eq + 1).Trim()));
                    }
                }

                _reloading = true;
                try
                {
                    foreach (KeyValuePair<ConfigDefinition, string> kv in read)
                    {
                        if (_entries.TryGetValue(kv.Key, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(kv.Value);
                        }
                        else
                        {
                            _orphans[kv.Key] = kv.Value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        // Kept a real, patchable method: the plug-in hooks it with Harmony.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var rows = _bindOrder.Select(e => (Definition: e.Definition, Entry: e, Value: e.GetSerializedValue()))
                    .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    writer.NewLine = "\r\n";
                    if (_owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                        writer.WriteLine();
                    }

                    foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        writer.WriteLine();
                        foreach (var row in section)
                        {
                            row.Entry?.WriteDescription(writer);
                            writer.WriteLine(row.Definition.Key + " = " + row.Value);
                            writer.WriteLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The only effect here is saving the file. BepInEx's ConfigFile also raises its own
        /// SettingChanged event at this point, and this stub has no such event.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }

        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => _entries.TryGetValue(key, out value);

        // A snapshot, in bind order, so binding while enumerating is harmless.
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _bindOrder.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
