/*
 * Maps stable string keys to ushort collection IDs within 32768..65534, starting from an FNV-1a
 * hash and probing forward past IDs already reserved. Allocate and Release share the reserved set,
 * so the same key given the same reserved set always yields the same ID.
 */
using System;
using System.Collections.Generic;

namespace BelteTra.BossMaker
{
    internal sealed class DeterministicIdentityAllocator
    {
        internal const ushort MinimumCollectionId = 32768;
        internal const ushort MaximumCollectionId = ushort.MaxValue - 1;
        private readonly HashSet<ushort> _reserved;

        internal DeterministicIdentityAllocator(IEnumerable<ushort> reserved)
        {
            _reserved = new HashSet<ushort>(reserved);
        }

        internal ushort Allocate(string stableKey)
        {
            if (string.IsNullOrEmpty(stableKey))
            {
                throw new ArgumentException("A stable key is required.", nameof(stableKey));
            }
            // The domain covers 65534 - 32768 + 1 = 32767 IDs, and the start is 32768 + hash %
            // 32767, which stays inside the range.
            uint domain = (uint)(MaximumCollectionId - MinimumCollectionId) + 1u;
            var first = (ushort)(MinimumCollectionId + (Fnv1A(stableKey) % domain));
            ushort candidate = first;
            do
            {
                if (_reserved.Add(candidate))
                {
                    return candidate;
                }
                // Probing wraps from 65534 back to 32768 and throws once a full lap returns to the
                // first candidate with every ID taken.
                candidate = candidate == MaximumCollectionId ?
                    MinimumCollectionId : (ushort)(candidate + 1);
            } while (candidate != first);
            throw new InvalidOperationException("No FishNet runtime collection IDs remain available.");
        }

        internal bool Release(ushort collectionId)
        {
            return _reserved.Remove(collectionId);
        }

        /// <summary>
        /// Standard 32-bit FNV-1a over UTF-16 code units: xor each char in, then multiply by the
        /// FNV prime, with overflow wrapping.
        /// </summary>
        internal static uint Fnv1A(string value)
        {
            uint hash = 2166136261u;
            foreach (char c in value)
            {
                hash ^= c;
                hash *= 16777619u;
            }
            return hash;
        }
    }
}
