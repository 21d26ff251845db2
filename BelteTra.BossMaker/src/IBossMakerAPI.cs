using System;
using UnityEngine;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Raised with a registration handle; Definition and State below are read from it.
    /// </summary>
    public sealed class BossRegistrationChangedEventArgs : EventArgs
    {
        public BossRegistrationChangedEventArgs(BossRegistrationHandle handle)
        {
            Handle = handle;
        }

        public BossRegistrationHandle Handle { get; }

        /// <summary>
        /// Read through Handle on every access rather than captured at construction.
        /// </summary>
        public BossDefinition Definition => Handle.Definition;

        public BossRegistrationState State => Handle.State;
    }

    public sealed class BossSpawnedEventArgs : EventArgs
    {
        public BossSpawnedEventArgs(BossInstanceHandle instance)
        {
            Instance = instance;
        }

        public BossInstanceHandle Instance { get; }
    }

    public sealed class BossPhaseEnteredEventArgs : EventArgs
    {
        public BossPhaseEnteredEventArgs(BossInstanceHandle instance, BossPhaseDefinition phase)
        {
            Instance = instance;
            // Phase goes through BossDefinitionSnapshot.Clone instead of keeping the passed
            // reference.
            Phase = BossDefinitionSnapshot.Clone(phase);
        }

        public BossInstanceHandle Instance { get; }

        public BossPhaseDefinition Phase { get; }
    }

    /// <summary>
    /// Emitted after the final native behavior action of the previous phase has run and
    /// before the next phase's behavior actions run. An initial phase has no exited phase.
    /// </summary>
    public sealed class BossPhaseExitedEventArgs : EventArgs
    {
        public BossPhaseExitedEventArgs(BossInstanceHandle instance, BossPhaseDefinition phase)
        {
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
            // The null check runs before Clone, so a null phase is reported as
            // ArgumentNullException for "phase".
            Phase = BossDefinitionSnapshot.Clone(phase ?? throw new ArgumentNullException(nameof(phase)));
        }

        public BossInstanceHandle Instance { get; }

        public BossPhaseDefinition Phase { get; }
    }

    /// <summary>
    /// Emitted after authoritative HP decreases. Because the boss uses native vulnerability
    /// frames, one valid hit may emit multiple damage events -- for example 1000 -> 800 -> 0 --
    /// each carrying its exact previous and current HP.
    /// </summary>
    public sealed class BossDamagedEventArgs : EventArgs
    {
        public BossDamagedEventArgs(
            BossInstanceHandle instance,
            int previousHealth,
            int currentHealth,
            int maximumHealth)
        {
            Instance = instance;
            PreviousHealth = previousHealth;
            CurrentHealth = currentHealth;
            MaximumHealth = maximumHealth;
        }

        public BossInstanceHandle Instance { get; }

        public int PreviousHealth { get; }

        public int CurrentHealth { get; }

        public int MaximumHealth { get; }

        /// <summary>
        /// Clamped at zero, so an HP rise never yields negative damage. For example, 1000 -&gt; 800
        /// gives 200, while 800 -&gt; 900 gives 0 rather than -100.
        /// </summary>
        public int Damage => Math.Max(0, PreviousHealth - CurrentHealth);
    }

    public sealed class BossLifecycleEventArgs : EventArgs
    {
        public BossLifecycleEventArgs(BossInstanceHandle instance)
        {
            Instance = instance;
        }

        public BossInstanceHandle Instance { get; }
    }

    public sealed class BossEncounterStateChangedEventArgs : EventArgs
    {
        public BossEncounterStateChangedEventArgs(
            BossInstanceHandle instance,
            EncounterStateSnapshot snapshot,
            bool isAuthoritative)
        {
            Instance = instance ?? throw new ArgumentNullException(nameof(instance));
            Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            IsAuthoritative = isAuthoritative;
        }

        public BossInstanceHandle Instance { get; }

        public EncounterStateSnapshot Snapshot { get; }

        /// <summary>
        /// True when this event originated from the authority that owns the simulation.
        /// False means a presentation/client callback copied an authoritative snapshot.
        /// </summary>
        public bool IsAuthoritative { get; }

        /// <summary>
        /// Always the inverse of IsAuthoritative; it holds no separate state.
        /// </summary>
        public bool IsPresentationOnly => !IsAuthoritative;
    }
}
