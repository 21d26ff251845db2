/*
 * Lists the categories of mismatch that a deep comparison of two peers' manifests can report, one
 * member per kind of difference.
 */
namespace BelteTra.BossMaker
{
    /// <summary>Stable machine-readable category for one deep-manifest mismatch.</summary>
    public enum BossManifestDifferenceCode
    {
        /// <summary>
        /// No member has an explicit value, so each takes its position as its number. None is 0,
        /// and inserting a member anywhere but the end renumbers every later code.
        /// </summary>
        None, ProtocolVersionMismatch, SchemaVersionMismatch, BossMakerApiVersionMismatch, GameAssemblyMvidMismatch,
        /// <summary>
        /// Plugin, provider and definition groups list the same checks in parallel, with Locally
        /// and Remotely variants side by side.
        /// </summary>
        ContentPluginMissingLocally, ContentPluginMissingRemotely, ContentPluginVersionMismatch, ContentPluginDigestMismatch,
        ActionProviderMissingLocally, ActionProviderMissingRemotely, ActionProviderVersionMismatch, ActionProviderDigestMismatch,
        RewardProviderMissingLocally, RewardProviderMissingRemotely, RewardProviderVersionMismatch, RewardProviderDigestMismatch,
        DefinitionMissingLocally, DefinitionMissingRemotely, DefinitionMetadataMismatch, DefinitionVisualMismatch,
        DefinitionAssetDeclarationMismatch, DefinitionStatMismatch, DefinitionPhaseMismatch, DefinitionActionMismatch, DefinitionRewardMismatch,
        DefinitionDigestMismatch, ContentDigestMismatch,
        /// <summary>
        /// Mapping and registration groups add an OnBothPeers variant, and some add an unsuffixed
        /// member alongside the one-sided ones.
        /// </summary>
        RuntimeMappingMissingLocally, RuntimeMappingMissingRemotely, RuntimeMappingMissingOnBothPeers,
        RuntimeMappingWithoutDefinitionLocally, RuntimeMappingWithoutDefinitionRemotely,
        RegistrationStateNotTerminalLocally, RegistrationStateNotTerminalRemotely, RegistrationStateNotTerminalOnBothPeers, RegistrationStateMismatch,
        RegisteredMappingIncompleteLocally, RegisteredMappingIncompleteRemotely, MappingDefinitionDigestMismatchLocally,
        MappingDefinitionDigestMismatchRemotely, MappingDefinitionDigestMismatch, MappingAssetDeclarationMismatchLocally, MappingAssetDeclarationMismatchRemotely,
        AssetVerificationRequirementMismatch, AssetDigestNotDeclaredLocally, AssetDigestNotDeclaredRemotely,
        AssetDigestNotVerifiedLocally, AssetDigestNotVerifiedRemotely, AssetDigestVerificationFailedLocally,
        AssetDigestVerificationFailedRemotely, VerifiedAssetDigestMismatch, CollectionIdMismatch, PrefabIdMismatch,
        CanonicalDigestMismatch, DefinitionAbilityMismatch, DefinitionEncounterMismatch, DefinitionCatchTriggerMismatch,
        DefinitionRewardPolicyMismatch
    }

}
