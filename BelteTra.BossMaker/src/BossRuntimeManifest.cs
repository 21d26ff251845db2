/*
 * Defines the immutable descriptors the comparer reads for each peer. A component descriptor holds
 * an ID, a version and an optional assembly digest. A boss runtime mapping holds registration
 * state, optional collection and prefab IDs, a definition digest, and asset declaration and
 * verification data. Constructors validate required text and pass every digest through
 * BossManifestDigest.NormalizeOptionalSha256 before storing it. A mapping derives its asset
 * verification status from its stored digests and flag, and can be built straight from a
 * definition entry.
 */
using System;

namespace BelteTra.BossMaker
{
    /// <summary>
    /// Identifies one plugin or provider by ID and version. Throws ArgumentException for a blank ID
    /// or version, and ArgumentOutOfRangeException when the ID exceeds 256 characters or the
    /// version exceeds 128.
    /// </summary>
    public sealed class BossManifestComponentDescriptor
    {
        public BossManifestComponentDescriptor(string id, string version, string assemblyDigest = null)
        {
            if (string.IsNullOrWhiteSpace(id)) { throw new ArgumentException("A component ID is required.", "id"); }
            if (string.IsNullOrWhiteSpace(version)) { throw new ArgumentException("A component version is required.", "version"); }
            if (id.Length > 256) { throw new ArgumentOutOfRangeException("id", "A component ID cannot exceed 256 characters."); }
            if (version.Length > 128) { throw new ArgumentOutOfRangeException("version", "A component version cannot exceed 128 characters."); }
            Id = id;
            Version = version;
            AssemblyDigest = BossManifestDigest.NormalizeOptionalSha256(assemblyDigest, "assemblyDigest");
        }
        public string Id { get; }
        public string Version { get; }
        public string AssemblyDigest { get; }
    }

    public sealed class BossRuntimeMappingDescriptor
    {
        public BossRuntimeMappingDescriptor(string bossId, BossRegistrationState registrationState, ushort? collectionId, ushort? prefabId, string definitionDigest, string declaredAssetIdentity = null, string declaredAssetDigest = null, string verifiedAssetDigest = null, bool assetVerificationRequired = false)
        {
            if (string.IsNullOrWhiteSpace(bossId)) { throw new ArgumentException("A boss ID is required.", "bossId"); }
            BossId = bossId;
            RegistrationState = registrationState;
            CollectionId = collectionId;
            PrefabId = prefabId;
            DefinitionDigest = BossManifestDigest.NormalizeOptionalSha256(definitionDigest, "definitionDigest");
            // The definition digest goes through the optional normalizer but is mandatory here, so
            // a normalized result of zero length is rejected.
            if (DefinitionDigest.Length == 0) { throw new ArgumentException("A definition digest is required.", "definitionDigest"); }
            // A null asset identity is stored as empty text, so a mapping never holds a null
            // identity.
            DeclaredAssetIdentity = declaredAssetIdentity ?? string.Empty;
            DeclaredAssetDigest = BossManifestDigest.NormalizeOptionalSha256(declaredAssetDigest, "declaredAssetDigest");
            VerifiedAssetDigest = BossManifestDigest.NormalizeOptionalSha256(verifiedAssetDigest, "verifiedAssetDigest");
            AssetVerificationRequired = assetVerificationRequired;
        }
        public string BossId { get; }
        public BossRegistrationState RegistrationState { get; }
        public ushort? CollectionId { get; }
        public ushort? PrefabId { get; }
        public string DefinitionDigest { get; }
        public string DeclaredAssetIdentity { get; }
        public string DeclaredAssetDigest { get; }
        public string VerifiedAssetDigest { get; }
        public bool AssetVerificationRequired { get; }
        /// <summary>
        /// Derived on each read. NotRequired applies only when verification is off and both digests
        /// are empty. Otherwise a missing declared digest outranks a missing verified digest, and
        /// differing digests give DigestMismatch. For instance, required=false with declared digest
        /// D and no verified digest gives NotVerified, not NotRequired.
        /// </summary>
        public BossAssetVerificationStatus AssetVerificationStatus
        {
            get
            {
                if (!AssetVerificationRequired && DeclaredAssetDigest.Length == 0 && VerifiedAssetDigest.Length == 0) { return BossAssetVerificationStatus.NotRequired; }
                if (DeclaredAssetDigest.Length == 0) { return BossAssetVerificationStatus.NotDeclared; }
                if (VerifiedAssetDigest.Length == 0) { return BossAssetVerificationStatus.NotVerified; }
                if (!string.Equals(DeclaredAssetDigest, VerifiedAssetDigest, StringComparison.Ordinal)) { return BossAssetVerificationStatus.DigestMismatch; }
                return BossAssetVerificationStatus.Verified;
            }
        }
        /// <summary>
        /// Copies the boss ID, definition digest, asset identity and declared asset digest from the
        /// entry instead of taking them as separate arguments. Throws ArgumentNullException for a
        /// null entry.
        /// </summary>
        public static BossRuntimeMappingDescriptor FromDefinition(BossDefinitionManifestEntry definition, BossRegistrationState registrationState, ushort? collectionId, ushort? prefabId, string verifiedAssetDigest = null, bool assetVerificationRequired = false)
        {
            if (definition == null) { throw new ArgumentNullException("definition"); }
            return new BossRuntimeMappingDescriptor(definition.BossId, registrationState, collectionId, prefabId, definition.DefinitionDigest, definition.DeclaredAssetIdentity, definition.DeclaredAssetDigest, verifiedAssetDigest, assetVerificationRequired);
        }
    }
}
