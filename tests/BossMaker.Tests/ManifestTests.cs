/*
 * Checks that a boss's declared visual asset digest, and the verified digest registered for it
 * separately, reach the content manifest, the startup log and the comparison of peer manifests.
 * Each test registers bosses and may register a verified digest, then steps the world until the
 * registry is ready. After that point the manifest is fixed and further digest registration is
 * refused. Peer builds a descriptor from the live manifest so that two descriptors can match or
 * differ in their verified digest.
 */
using System;
using System.IO;
using System.Linq;
using BelteTra.BossMaker;
using Xunit;

namespace BossMaker.Tests;

public sealed class ManifestTests : HostTest
{
    private static readonly string Digest = new string('a', 60) + "b0c9";

    private static BossRegistrationHandle RegisterVisualShark()
    {
        BossDefinition definition = RegistrationTests.Shark("tests.visual_shark");
        definition.Visual = new BossVisualDefinition { AssetIdentity = "mymod/visual_shark", DeclaredAssetDigest = Digest };
        return BossRegistry.Register(definition);
    }

    private static BossRuntimeManifestDescriptor Peer(string verifiedDigest)
    {
        BossContentManifest content = BossRegistry.Manifest;
        // Builds one mapping per manifest definition. Entries that declare no asset digest get a
        // null verified digest, so only the visual shark's mapping carries verifiedDigest, and two
        // calls can differ in that field alone.
        return BossRuntimeManifestDescriptor.Create(Guid.Empty.ToString("D"), content, mappings: content.Definitions.Select(entry =>
            BossRuntimeMappingDescriptor.FromDefinition(entry, BossRegistrationState.Registered, 1, 0,
                entry.DeclaredAssetDigest.Length == 0 ? null : verifiedDigest, entry.DeclaredAssetDigest.Length != 0)));
    }

    [Fact]
    public void AVerifiedAssetDigestReachesTheSessionManifest()
    {
        RegisterVisualShark();
        BossRegistry.Register(RegistrationTests.Shark("tests.plain_shark"));
        BossAssetVerification.RegisterVerifiedDigest("tests.visual_shark", "sha256:" + Digest.ToUpperInvariant());
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // Console output is captured while the registry becomes ready so the per-boss manifest log
        // lines can be checked; the finally block restores the console even if stepping fails.
        Console.SetOut(log);
        try
        {
            Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        }
        finally
        {
            Console.SetOut(console);
        }

        BossContentManifest manifest = BossRegistry.Manifest;
        // tests.plain_shark was registered after tests.visual_shark yet comes first, so
        // definitions are listed in ordinal id order rather than in registration order.
        Assert.Equal(new[] { "example.old_cod", "example.reef_shark", "tests.plain_shark", "tests.visual_shark" }, manifest.Definitions.Select(entry => entry.BossId));
        Assert.True(manifest.TryGetDefinition("tests.visual_shark", out BossDefinitionManifestEntry visual));
        Assert.Equal(Digest, visual.DeclaredAssetDigest);
        Assert.Equal(manifest.CanonicalDigest, BossRegistry.CanonicalManifestHash);
        Assert.Equal(64, BossRegistry.ManifestHash.Length);
        Assert.True(BossAssetVerification.TryGetVerifiedDigest("tests.visual_shark", out string verified));
        Assert.Equal(Digest, verified);
        Assert.Contains("Manifest boss 'tests.visual_shark': state=Registered, definition=" + visual.DefinitionDigest, log.ToString());
        Assert.Contains("asset=Verified.", log.ToString().Split('\n').Single(line => line.Contains("Manifest boss 'tests.visual_shark'")));
        Assert.True(BossManifestComparer.Compare(Peer(Digest), Peer(Digest)).IsCompatible);
    }

    [Fact]
    public void AMalformedChangedOrLateVerifiedDigestIsRefused()
    {
        BossAssetVerification.RegisterVerifiedDigest("tests.visual_shark", Digest);

        Assert.Throws<ArgumentException>(() => BossAssetVerification.RegisterVerifiedDigest("tests.other_shark", Digest.Substring(1)));
        Assert.Throws<InvalidOperationException>(() => BossAssetVerification.RegisterVerifiedDigest("tests.visual_shark", new string('c', 64)));
        BossAssetVerification.RegisterVerifiedDigest("tests.visual_shark", "sha256:" + Digest.ToUpperInvariant());
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));
        // Once the registry is ready, verified digests are sealed even for an id that has none
        // yet, and the refused call leaves nothing stored.
        var late = Assert.Throws<InvalidOperationException>(() => BossAssetVerification.RegisterVerifiedDigest("tests.other_shark", Digest));

        Assert.Contains("sealed", late.Message);
        Assert.False(BossAssetVerification.TryGetVerifiedDigest("tests.other_shark", out _));
    }

    [Fact]
    public void APeerWhoseVerifiedAssetDiffersFromItsDeclarationIsIncompatible()
    {
        RegisterVisualShark();
        Assert.True(World.StepUntil(() => BossRegistry.IsReady));

        BossManifestComparison comparison = BossManifestComparer.Compare(Peer(Digest), Peer(new string('c', 64)));

        // The second descriptor's verified digest disagrees with the declared Digest, so the
        // failure is reported as remote and points at that mapping's field.
        Assert.Equal(BossManifestDifferenceCode.AssetDigestVerificationFailedRemotely, comparison.Code);
        Assert.Equal("mappings[tests.visual_shark].verifiedAssetDigest", comparison.Path);
    }
}
