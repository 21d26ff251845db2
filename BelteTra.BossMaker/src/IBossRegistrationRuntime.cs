namespace BelteTra.BossMaker
{
    /// <summary>Runtime side of BossRegistry, attached by the plug-in.</summary>
    internal interface IBossRegistrationRuntime
    {
        /// <summary>
        /// True once the game registries are ready; attaching a ready runtime drains pending
        /// entries.
        /// </summary>
        bool IsReady { get; }

        BossRegistrationAttempt Register(BossDefinition definition);
    }
}
