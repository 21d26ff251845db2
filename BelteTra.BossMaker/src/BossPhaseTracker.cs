/*
 * Tracks which boss phases have been entered as health falls, and provides a one-shot gate. The
 * tracker keeps phases in the order returned by BossDefinitionValidator.OrderPhases and keeps one
 * set of entered phase IDs that Advance adds to and RestoreEntered replaces, so restoring saved
 * IDs stops those phases from firing again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelteTra.BossMaker
{
    internal sealed class BossPhaseTracker
    {
        private readonly IReadOnlyList<BossPhaseDefinition> _phases;
        private readonly HashSet<string> _entered = new HashSet<string>(StringComparer.Ordinal);

        internal BossPhaseTracker(IReadOnlyList<BossPhaseDefinition> phases)
        {
            _phases = BossDefinitionValidator.OrderPhases(phases);
        }

        internal IReadOnlyCollection<string> Entered => _entered;

        /// <summary>
        /// Builds and checks the whole new set before clearing, so an unknown ID throws with the
        /// current entered set untouched; duplicate IDs collapse into one.
        /// </summary>
        internal void RestoreEntered(IEnumerable<string> phaseIds)
        {
            var restored = new HashSet<string>(phaseIds ??
                throw new ArgumentNullException(nameof(phaseIds)), StringComparer.Ordinal);
            if (restored.Any(id => !_phases.Any(phase => phase.Id == id)))
            {
                throw new ArgumentException("A saved phase does not exist in the registered definition.",
                    nameof(phaseIds));
            }
            _entered.Clear();
            foreach (string id in restored)
            {
                _entered.Add(id);
            }
        }

        /// <summary>
        /// Returns only phases first crossed during this call, in the stored order; with triggers
        /// 0.75 and 0.5, a fraction of 0.4 enters both at once, and a repeat call returns none.
        /// </summary>
        internal IReadOnlyList<BossPhaseDefinition> Advance(float healthFraction)
        {
            var entered = new List<BossPhaseDefinition>();
            foreach (BossPhaseDefinition phase in _phases)
            {
                // The && short-circuit means an ID is recorded only once its threshold has been
                // reached.
                if (healthFraction <= phase.TriggerHealthFraction && _entered.Add(phase.Id))
                {
                    entered.Add(phase);
                }
            }
            return entered;
        }
    }

    /// <summary>
    /// The first TryEnter returns true and later calls return false until ResetForRetry clears the
    /// flag.
    /// </summary>
    internal sealed class ExactlyOnceGate
    {
        private bool _entered;

        internal bool TryEnter()
        {
            if (_entered)
            {
                return false;
            }
            _entered = true;
            return true;
        }

        internal void ResetForRetry()
        {
            _entered = false;
        }
    }
}
