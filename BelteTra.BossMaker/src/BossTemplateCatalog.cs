/*
 * Keeps discovered boss templates in an ordinal-sorted dictionary that ReplaceAll swaps out whole,
 * and serves lookups, a sorted list of all descriptors and a hand-built JSON dump. Readers and the
 * swap share one lock, while the new dictionary is built outside it, so a reader sees either the
 * old set or the new one. The descriptor's setters are internal, so code outside the assembly can
 * only read it. The JSON writer escapes strings itself and emits fields in a fixed order, so the
 * same templates produce the same text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BelteTra.BossMaker
{
    /// <summary>Prefab inspection snapshot used for classification and diagnostics.</summary>
    public sealed class BossTemplateDescriptor
    {
        public string TemplateName { get; internal set; } = string.Empty;

        public string PrefabName { get; internal set; } = string.Empty;

        public string AiType { get; internal set; } = string.Empty;

        public string HealthComponentType { get; internal set; } = string.Empty;

        public int OriginalHealth { get; internal set; }

        public IReadOnlyList<string> FishNetComponents { get; internal set; } =
            Array.Empty<string>();

        /// <summary>
        /// Null when no collection ID is known; the dump writes it as JSON null.
        /// </summary>
        public int? PrefabCollectionId { get; internal set; }

        public bool IsBoss { get; internal set; }

        public bool ActivatesBossBar { get; internal set; }

        public IReadOnlyList<string> Components { get; internal set; } =
            Array.Empty<string>();

        public IReadOnlyList<string> DefaultRewardItemNames { get; internal set; } =
            Array.Empty<string>();

        public bool SupportsCatchTriggers { get; internal set; }

        public bool SupportsVanillaRewardPreservation { get; internal set; }

        public bool SupportsVanillaRewardSuppression { get; internal set; }

        public string RecommendedEnvironment { get; internal set; } = string.Empty;
    }

    public static class BossTemplateCatalog
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Ordinal sorting orders names by UTF-16 code unit, so "Zeta" comes before "alpha".
        /// </summary>
        private static SortedDictionary<string, BossTemplateDescriptor> _templates =
            new SortedDictionary<string, BossTemplateDescriptor>(StringComparer.Ordinal);

        public static IReadOnlyCollection<BossTemplateDescriptor> All
        {
            get
            {
                lock (Gate)
                {
                    // ToArray copies the values inside the lock, giving a sorted array that a
                    // later ReplaceAll does not change.
                    return _templates.Values.ToArray();
                }
            }
        }

        /// <summary>Gets a discovered template by stable name without moving its prefab.</summary>
        public static BossTemplateDescriptor Get(string templateName)
        {
            // Unlike TryGet, this throws ArgumentNullException for a null name and
            // KeyNotFoundException for an unknown one.
            if (templateName == null)
            {
                throw new ArgumentNullException(nameof(templateName));
            }

            lock (Gate)
            {
                // The lookup is case-sensitive, so "Shark" does not find "shark".
                if (_templates.TryGetValue(templateName, out var descriptor))
                {
                    return descriptor;
                }
            }

            throw new KeyNotFoundException(
                $"Template '{templateName}' was not discovered."
            );
        }

        public static bool TryGet(string templateName, out BossTemplateDescriptor descriptor)
        {
            // A null name returns false without touching the lock, and the descriptor is null on
            // both false paths.
            if (templateName != null)
            {
                lock (Gate)
                {
                    if (_templates.TryGetValue(templateName, out descriptor))
                    {
                        return true;
                    }
                }
            }

            descriptor = null;
            return false;
        }

        /// <summary>Writes a deterministic JSON inspection dump of all discovered templates.</summary>
        public static void DumpToJson(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A dump path is required.", nameof(path));
            }

            // A relative path resolves against the process's current directory. A missing parent
            // directory is created, and an existing file is overwritten.
            var fullPath = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // UTF8Encoding(false) writes no byte-order mark, and templates appear in the sorted
            // order of All.
            File.WriteAllText(fullPath, ToJson(All), new UTF8Encoding(false));
        }

        internal static void ReplaceAll(
            IEnumerable<BossTemplateDescriptor> descriptors
        )
        {
            // The new dictionary is built outside the lock. A duplicate name throws before the
            // swap, so the current catalog stays unchanged.
            var replacement = new SortedDictionary<string, BossTemplateDescriptor>(
                StringComparer.Ordinal
            );
            foreach (var descriptor in descriptors)
            {
                // Null descriptors and null, empty or whitespace names are skipped rather than
                // rejected.
                if (descriptor != null && !string.IsNullOrWhiteSpace(descriptor.TemplateName))
                {
                    // Names compare ordinally, so "Shark" and "shark" are not duplicates and both
                    // are kept.
                    if (replacement.ContainsKey(descriptor.TemplateName))
                    {
                        throw new InvalidOperationException(
                            $"Duplicate template name '{descriptor.TemplateName}'."
                        );
                    }

                    replacement.Add(descriptor.TemplateName, descriptor);
                }
            }

            lock (Gate)
            {
                // The dictionary is replaced in a single reference assignment. Arrays that All
                // returned earlier keep the old descriptors.
                _templates = replacement;
            }
        }

        private static string ToJson(IEnumerable<BossTemplateDescriptor> templates)
        {
            var json = new StringBuilder();
            // The output uses two-space indentation. An empty catalog produces the object with an
            // empty templates array split across two lines.
            json.Append("{\n  \"templates\": [");
            var first = true;
            foreach (var template in templates)
            {
                // A comma goes before every entry except the first, so no trailing comma is
                // written.
                if (!first)
                {
                    json.Append(',');
                }

                first = false;
                json.Append("\n    {\n")
                    .Append("      \"templateName\": ")
                    .Append(Json(template.TemplateName))
                    .Append(",\n")
                    .Append("      \"prefabName\": ")
                    .Append(Json(template.PrefabName))
                    .Append(",\n")
                    .Append("      \"aiType\": ")
                    .Append(Json(template.AiType))
                    .Append(",\n")
                    .Append("      \"healthComponentType\": ")
                    .Append(Json(template.HealthComponentType))
                    .Append(",\n")
                    .Append("      \"originalHealth\": ")
                    .Append(template.OriginalHealth)
                    .Append(",\n")
                    .Append("      \"fishNetComponents\": ")
                    .Append(JsonArray(template.FishNetComponents))
                    .Append(",\n")
                    .Append("      \"prefabCollectionId\": ")
                    .Append(template.PrefabCollectionId?.ToString() ?? "null")
                    .Append(",\n")
                    .Append("      \"isBoss\": ")
                    .Append(template.IsBoss ? "true" : "false")
                    .Append(",\n")
                    .Append("      \"activatesBossBar\": ")
                    .Append(template.ActivatesBossBar ? "true" : "false")
                    .Append(",\n")
                    .Append("      \"components\": ")
                    .Append(JsonArray(template.Components))
                    .Append(",\n")
                    .Append("      \"defaultRewardItemNames\": ")
                    .Append(JsonArray(template.DefaultRewardItemNames))
                    .Append(",\n")
                    .Append("      \"supportsCatchTriggers\": ")
                    .Append(template.SupportsCatchTriggers ? "true" : "false")
                    .Append(",\n")
                    .Append("      \"supportsVanillaRewardPreservation\": ")
                    .Append(
                        template.SupportsVanillaRewardPreservation ? "true" : "false"
                    )
                    .Append(",\n")
                    .Append("      \"supportsVanillaRewardSuppression\": ")
                    .Append(
                        template.SupportsVanillaRewardSuppression ? "true" : "false"
                    )
                    .Append(",\n")
                    .Append("      \"recommendedEnvironment\": ")
                    .Append(Json(template.RecommendedEnvironment))
                    .Append("\n    }");
            }

            json.Append("\n  ]\n}\n");
            return json.ToString();
        }

        private static string JsonArray(IEnumerable<string> values)
        {
            // Elements join with a comma and a space, for example ["A", "B"]. An empty list gives
            // [], and a null list throws from Select.
            return "[" + string.Join(", ", values.Select(Json)) + "]";
        }

        /// <summary>
        /// Returns the string quoted and escaped for JSON, and null becomes the bare literal null.
        /// </summary>
        internal static string Json(string value)
        {
            if (value == null)
            {
                return "null";
            }

            // Capacity covers the text plus two quotes; escapes grow the builder beyond that.
            var json = new StringBuilder(value.Length + 2);
            json.Append('"');
            foreach (var character in value)
            {
                switch (character)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\b': json.Append("\\b"); break;
                    case '\f': json.Append("\\f"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (character < ' ')
                        {
                            json.Append("\\u").Append(((int)character).ToString("x4"));
                        }
                        else
                        {
                            json.Append(character);
                        }
                        break;
                }
            }

            return json.Append('"').ToString();
        }
    }
}
