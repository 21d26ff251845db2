/*
 * Maps creature template names two ways: by the exact prefab object and, as a fallback, by its
 * one-byte item ID. Register fills both maps, TryResolve tries the prefab first and then the ID,
 * and Clear empties both. An ID registered under two different names is marked ambiguous with
 * null, and it then never resolves by ID.
 */
using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker.Runtime
{
    internal sealed class CatchTemplateIdentityIndex
    {
        /// <summary>
        /// Uses reference identity, so two distinct prefabs that would compare equal by value still
        /// keep separate entries.
        /// </summary>
        readonly Dictionary<object, string> _byPrefab =
            new Dictionary<object, string>(ReferenceComparer<object>.Instance);
        readonly Dictionary<byte, string> _byItemId = new Dictionary<byte, string>();

        internal void Clear()
        {
            _byPrefab.Clear();
            _byItemId.Clear();
        }

        internal void Register(object prefabIdentity, byte itemId, string templateName)
        {
            if (prefabIdentity == null || string.IsNullOrWhiteSpace(templateName))
                return;

            _byPrefab[prefabIdentity] = templateName;
            string existing;
            if (!_byItemId.TryGetValue(itemId, out existing))
            {
                _byItemId.Add(itemId, templateName);
                return;
            }

            // Example: ID 5 registered as "A" and then as "B" becomes null. Registering "A" again
            // afterwards leaves it null, because the key already exists and "A" differs from null.
            if (!string.Equals(existing, templateName, StringComparison.Ordinal))
                _byItemId[itemId] = null;
        }

        internal bool TryResolve(object prefabIdentity, byte itemId, out string templateName)
        {
            if (prefabIdentity != null &&
                _byPrefab.TryGetValue(prefabIdentity, out templateName))
                return true;

            string fallback;
            if (_byItemId.TryGetValue(itemId, out fallback) && fallback != null)
            {
                templateName = fallback;
                return true;
            }

            templateName = string.Empty;
            return false;
        }

        internal bool ContainsTemplate(string templateName)
        {
            foreach (var identity in _byPrefab)
            {
                if (string.Equals(identity.Value, templateName, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
