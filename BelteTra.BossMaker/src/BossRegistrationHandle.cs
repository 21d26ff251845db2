/*
 * Tracks one boss registration from Pending to a final state using two definition objects: the
 * working copy the runtime registers and the caller's original. Each Transition writes the Live
 * flag and failure message onto both objects and then raises Changed, so the caller's object also
 * shows the result. Public readers get a fresh clone through Definition.
 */
using System;

namespace BelteTra.BossMaker
{
    public sealed class BossRegistrationHandle
    {
        private BossDefinition _definition;
        private readonly BossDefinition _source;

        internal BossRegistrationHandle(BossDefinition definition, BossDefinition source, BossRegistrationState state, string? message) { _definition = definition; _source = source; State = state; Message = message;
        }

        public BossDefinition Definition => BossDefinitionSnapshot.Clone(_definition);

        internal BossDefinition RuntimeDefinition => _definition;

        public BossRegistrationState State { get; private set; }

        public string? Message { get; private set; }

        public bool IsTerminal => State != BossRegistrationState.Pending;

        public event EventHandler<BossRegistrationChangedEventArgs>? Changed;

        /// <summary>
        /// Swaps in a new working copy without touching the caller's original or raising Changed.
        /// The new copy takes its Live flag and message from the current state.
        /// </summary>
        internal void ReplaceEffectiveDefinition(BossDefinition definition)
        {
            definition.Live = State == BossRegistrationState.Registered;
            definition.FailureMessage = definition.Live ? string.Empty : Message;
            _definition = definition;
        }

        internal void Transition(BossRegistrationState state, string? message)
        {
            State = state;
            Message = message;
            var registered = state == BossRegistrationState.Registered;
            _definition.Live = registered;
            _definition.FailureMessage = registered ? string.Empty : message;
            _source.Live = registered;
            _source.FailureMessage = registered ? string.Empty : message;
            SafeEventDispatcher.Raise(Changed, this, new BossRegistrationChangedEventArgs(this));
        }
    }
}
