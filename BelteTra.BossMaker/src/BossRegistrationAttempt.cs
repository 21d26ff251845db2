/*
 * Holds the outcome a registration runtime reports for one definition. The private constructor
 * leaves three factories, one for each outcome state: Registered, Failed or
 * DisabledByCompatibilityCheck.
 */
namespace BelteTra.BossMaker
{
    internal readonly struct BossRegistrationAttempt
    {
        private BossRegistrationAttempt(BossRegistrationState state, string? message)
        {
            State = state;
            Message = message;
        }

        internal BossRegistrationState State { get; }

        internal string? Message { get; }

        /// <summary>
        /// Registry.Process passes State and Message straight to the handle's Transition.
        /// </summary>
        internal static BossRegistrationAttempt Registered(string message = "Registered.") =>
            new BossRegistrationAttempt(BossRegistrationState.Registered, message);

        internal static BossRegistrationAttempt Failed(string message) =>
            new BossRegistrationAttempt(BossRegistrationState.Failed, message);

        internal static BossRegistrationAttempt Incompatible(string message) =>
            new BossRegistrationAttempt(BossRegistrationState.DisabledByCompatibilityCheck, message);
    }
}
