/*
 * Moves startup settings out of the menu-facing BepInEx config into a separate advanced config
 * file and returns them as a BossMakerOptions. BindAndMigrate snapshots both files, combining text
 * on disk with already bound entries. It then binds each published key in the advanced file,
 * preferring the advanced file's stored value over the legacy one. Finally it backs up the legacy
 * file and strips migrated and retired keys from it. Auto-save is off on both files during the
 * run, so each file is written only by the explicit Save calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace BelteTra.BossMaker.Runtime
{
    internal static class BossAdvancedConfiguration
    {
        internal const string FileName = "com.brarotra.beltetra.bossmakerapi.advanced.cfg";
        internal const string BackupSuffix = ".pre-0.10.1.bak";

        /// <summary>
        /// Debug keys that are never bound here; if the legacy file holds them, they are kept only
        /// in its backup and then removed.
        /// </summary>
        private static readonly ConfigDefinition[] RetiredDebug =
        {
            new ConfigDefinition("Debug", "EnableDebugSpawn"),
            new ConfigDefinition("Debug", "DebugBossId"),
            new ConfigDefinition("Debug", "DebugSpawnKey"),
            new ConfigDefinition("Debug", "DebugSpawnDistance")
        };

        /// <summary>
        /// Appended to every advanced entry's description.
        /// </summary>
        private const string RestartNote = " Advanced startup setting; restart the game after editing this file.";

        /// <summary>
        /// Binds advanced CFG keys. Any populated stock CFG is copied before a missing
        /// advanced file is created. Only parseable values for published keys migrate;
        /// all other legacy settings remain represented by the backup.
        /// </summary>
        internal static BossMakerOptions BindAndMigrate(
            [NotNull] ConfigFile legacy,
            [NotNull] ConfigFile advanced,
            [NotNull] Action<string> warning)
        {
            if (legacy == null) throw new ArgumentNullException(nameof(legacy));
            if (advanced == null) throw new ArgumentNullException(nameof(advanced));
            if (warning == null) throw new ArgumentNullException(nameof(warning));
            // Keys are removed from the legacy file after being written to the advanced one, so
            // the two must resolve to different full paths; the paths are compared
            // case-insensitively.
            if (string.Equals(Path.GetFullPath(legacy.ConfigFilePath),
                              Path.GetFullPath(advanced.ConfigFilePath), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Advanced and menu configurations must use separate files.");

            // Both snapshots are taken before any binding, so they hold stored text rather than
            // the defaults that Bind adds later.
            Dictionary<ConfigDefinition, string> source = Snapshot(legacy);
            Dictionary<ConfigDefinition, string> destination = Snapshot(advanced);
            List<ConfigDefinition> consumed = new List<ConfigDefinition>();
            // The caller's auto-save flags are saved here and restored in the finally block, even
            // when an exception is thrown.
            bool sourceSave = legacy.SaveOnConfigSet, advancedSave = advanced.SaveOnConfigSet;
            legacy.SaveOnConfigSet = false;
            advanced.SaveOnConfigSet = false;
            try
            {
                // An existing advanced file is copied before it is rewritten with the resolved
                // values and the restart note.
                if (File.Exists(advanced.ConfigFilePath)) Backup(advanced.ConfigFilePath);
                var options = new BossMakerOptions
                {
                    EnableBossMaker = Bind("General", "EnableBossMaker", true, "Enable custom boss construction and spawning."),
                    EnableFallbackBossBar = Bind("General", "EnableFallbackBossBar", true, "Allow the fallback bar when native boss UI cannot represent this encounter."),
                    AllowUnknownGameBuild = Bind("General", "AllowUnknownGameBuild", false, "Development-only override for unknown Assembly-CSharp MVIDs."),
                    EnableDebugLogging = Bind("Diagnostics", "EnableDebugLogging", false, "Enable verbose diagnostic logging."),
                    DumpTemplatesOnStartup = Bind("Diagnostics", "DumpTemplatesOnStartup", false, "Write the discovered template catalog to the config folder."),
                    DumpNetworkPrefabCollections = Bind("Diagnostics", "DumpNetworkPrefabCollections", false, "Log FishNet prefab collections."),
                    PhasePollingInterval = Bind("Runtime", "PhasePollingInterval", .15f, "Seconds between synchronized health checks.", new AcceptableValueRange<float>(.1f, 1f)),
                    MaximumActiveCustomBosses = Bind("Runtime", "MaximumActiveCustomBosses", 8, "Maximum concurrently alive custom bosses.", new AcceptableValueRange<int>(1, 64)),
                    MaximumOwnedMinionsGlobal = Bind("Runtime", "MaximumOwnedMinionsGlobal", 256, "Process-wide cap for live owned minions.", new AcceptableValueRange<int>(0, 4096)),
                    MaximumOwnedHazardsGlobal = Bind("Runtime", "MaximumOwnedHazardsGlobal", 128, "Local-only cap for owned presentation effects and hazards.", new AcceptableValueRange<int>(0, 4096)),
                    MaximumScheduledAbilitiesGlobal = Bind("Runtime", "MaximumScheduledAbilitiesGlobal", 128, "Process-wide cap for scheduled abilities.", new AcceptableValueRange<int>(1, 4096)),
                    MinimumTelegraphLeadTimeSeconds = Bind("Runtime", "MinimumTelegraphLeadTimeSeconds", .35f, "Minimum server telegraph lead time in seconds.", new AcceptableValueRange<float>(.1f, 5f))
                };
                // Retired keys are added to consumed so they get stripped from the legacy file,
                // but they never get an advanced entry.
                foreach (ConfigDefinition id in RetiredDebug)
                    if (source.ContainsKey(id)) consumed.Add(id);
                // The legacy file is backed up only when something will be removed from it, and
                // before that removal is saved.
                if (consumed.Count > 0 && File.Exists(legacy.ConfigFilePath))
                    warning("Legacy API settings were backed up to '" + Backup(legacy.ConfigFilePath) + "'.");
                // Saving the advanced file first means a failure here throws before any legacy key
                // is removed.
                advanced.Save();
                foreach (ConfigDefinition id in consumed)
                {
                    // The first Remove drops any entry already bound under this key. Binding then
                    // takes over a value read from the file but not yet bound, so the second
                    // Remove drops that value from what Save writes.
                    legacy.Remove(id);
                    legacy.Bind(id, string.Empty, new ConfigDescription("Retired migration entry."));
                    legacy.Remove(id);
                }
                // Skipped when nothing was consumed, so an untouched legacy file is not rewritten.
                if (consumed.Count > 0) legacy.Save();
                if (RetiredDebug.Any(source.ContainsKey))
                    warning("The generic BossMakerAPI debug shortcut has been retired. Legacy Debug values are archived in the backup only; use a content mod's opt-in Testing controls.");
                return options;
            }
            finally
            {
                legacy.SaveOnConfigSet = sourceSave;
                advanced.SaveOnConfigSet = advancedSave;
            }

            // A value stored in the advanced file wins, then the legacy value, then the default.
            // An unparseable or out-of-range value falls back to the default with a warning.
            // Example: legacy PhasePollingInterval=2 with no advanced value parses, fails the .1–1
            // range, and .15 is written. A legacy key is marked consumed even when its value is
            // invalid or the advanced value was used.
            T Bind<T>(string section, string key, T defaultValue, string description, AcceptableValueBase range = null) where T : struct
            {
                var id = new ConfigDefinition(section, key);
                bool hasSource = source.TryGetValue(id, out string rawSource);
                destination.TryGetValue(id, out string rawDestination);
                string raw = rawDestination ?? (hasSource ? rawSource : null);
                T value = defaultValue;
                if (raw != null)
                {
                    if (!TryParse(raw, out value) || range != null && !range.IsValid(value))
                    {
                        value = defaultValue;
                        warning("Invalid advanced setting '" + section + "." + key + "'; using its published startup default. Original CFG text is retained in the source file or recovery backup.");
                    }
                }
                // The entry is bound with the default so the file shows the published default; the
                // resolved value is assigned afterwards and written by advanced.Save.
                ConfigEntry<T> entry = advanced.Bind(id, defaultValue, new ConfigDescription(description + RestartNote, range));
                entry.Value = value;
                if (hasSource) consumed.Add(id);
                return entry.Value;
            }
        }

        /// <summary>
        /// Only bool, int and float are recognized; any other T returns false, so Bind keeps the
        /// default. Numbers use invariant culture, and NaN or infinite floats count as failures.
        /// </summary>
        private static bool TryParse<T>(string text, out T value) where T : struct
        {
            value = default(T);
            if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b)) { value = (T)(object)b; return true; }
            if (typeof(T) == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) { value = (T)(object)i; return true; }
            if (typeof(T) == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) &&
                !float.IsNaN(f) && !float.IsInfinity(f)) { value = (T)(object)f; return true; }
            return false;
        }

        /// <summary>
        /// Stored text is read first, then bound entries overwrite it with their serialized
        /// in-memory values.
        /// </summary>
        internal static Dictionary<ConfigDefinition, string> Snapshot(ConfigFile config)
        {
            Dictionary<ConfigDefinition, string> result = ParseStoredEntries(
                File.Exists(config.ConfigFilePath) ? File.ReadAllLines(config.ConfigFilePath) : Array.Empty<string>());
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
                result[pair.Key] = pair.Value.GetSerializedValue();
            return result;
        }

        /// <summary>
        /// Lines starting with # are skipped, and a [Section] line sets the current section. A
        /// key=value line before any section, or with an empty key, is ignored. A repeated key
        /// keeps its last value. Example: the line "MaximumActiveCustomBosses = 12" under [Runtime]
        /// maps Runtime.MaximumActiveCustomBosses to "12".
        /// </summary>
        internal static Dictionary<ConfigDefinition, string> ParseStoredEntries(IEnumerable<string> lines)
        {
            var result = new Dictionary<ConfigDefinition, string>();
            string section = string.Empty;
            foreach (string source in lines)
            {
                string line = source.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                { section = line.Substring(1, line.Length - 2); continue; }
                int separator = line.IndexOf('=');
                // separator < 1 rejects both a line with no '=' (-1) and a line starting with '='
                // (0).
                if (separator < 1 || section.Length == 0) continue;
                string key = line.Substring(0, separator).Trim();
                if (key.Length > 0) result[new ConfigDefinition(section, key)] = line.Substring(separator + 1).Trim();
            }
            return result;
        }

        /// <summary>
        /// Tries path+BackupSuffix, then names ending .1, .2 and so on up to .999. An existing
        /// candidate with identical bytes is returned instead of adding a copy. The method throws
        /// if all 1000 names hold different content.
        /// </summary>
        private static string Backup(string path)
        {
            byte[] current = File.ReadAllBytes(path);
            string baseBackup = path + BackupSuffix;
            for (int serial = 0; serial < 1_000; serial++)
            {
                string candidate = serial == 0 ? baseBackup : baseBackup + "." + serial.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(candidate))
                {
                    if (current.SequenceEqual(File.ReadAllBytes(candidate))) return candidate;
                    continue;
                }
                // overwrite is false, so a candidate that appears between the check and the copy
                // throws instead of being replaced.
                File.Copy(path, candidate, false);
                return candidate;
            }
            throw new IOException("The advanced configuration recovery-copy budget is exhausted.");
        }
    }
}
