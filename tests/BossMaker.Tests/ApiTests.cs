/*
 * Exercises the boss API without a host: validation of a good and a broken definition, manifest
 * building and comparison down to the first differing field, and the encounter reservation table's
 * idempotency rules. The two helpers build one fixed definition with three phases and two
 * abilities, so each test changes only the field it checks.
 */
using BelteTra.BossMaker;
using Xunit;

namespace BossMaker.Tests;

public sealed class ApiTests
{
    /// <summary>
    /// Phases sit at 1, 0.6 and 0.3 of health, all distinct, and the damage argument reaches only
    /// the first ability, so changing it shows up under abilities[0000].
    /// </summary>
    private static BossDefinition Definition(int damage = 5) => new BossDefinition
    {
        Id = "tests.sea_serpent",
        DisplayName = "Sea Serpent",
        Template = "GreatWhiteShark",
        Abilities = new[] { Ability("bite", damage), Ability("slam", 3) },
        Phases = new[]
        {
            new BossPhaseDefinition { Id = "calm", TriggerHealthFraction = 1f },
            new BossPhaseDefinition { Id = "angry", TriggerHealthFraction = 0.6f },
            new BossPhaseDefinition { Id = "frenzy", TriggerHealthFraction = 0.3f },
        },
    };

    private static BossAbilityDefinition Ability(string id, int damage) => new BossAbilityDefinition
    {
        Id = id,
        Trigger = BossAbilityTrigger.Interval,
        CooldownSeconds = 5f,
        Timeline = new BossAbilityTimelineDefinition { ResolveDurationSeconds = 1f },
        Actions = new BossActionDefinition[]
        {
            new AreaDamageAction { Id = id + "_hit", DurationSeconds = 1f, TickIntervalSeconds = 1f, Damage = damage },
        },
    };

    [Fact]
    public void ThreePhasesAndTwoAbilitiesValidateClean()
    {
        // An empty Issues list is the baseline that the error test below breaks from.
        BossValidationReport report = BossDefinitionValidator.Analyze(Definition());

        Assert.Empty(report.Issues);
    }

    [Fact]
    public void BadIdAndSharedPhaseThresholdAreEachReported()
    {
        BossDefinition definition = Definition();
        // This id has uppercase and no namespace separator, and the phase change makes frenzy
        // share angry's 0.6 threshold; both errors must be reported together, so validation does
        // not stop at the first one.
        definition.Id = "Serpent";
        definition.Phases[2].TriggerHealthFraction = 0.6f;

        var errors = BossDefinitionValidator.Validate(definition);

        Assert.Contains(errors, error => error.StartsWith("Id must be a lowercase namespaced identifier"));
        Assert.Contains(errors, error => error.StartsWith("Duplicate phase threshold"));
    }

    [Fact]
    public void OneAbilityDamageChangeIsAMismatchNamingItsPath()
    {
        // The two manifests differ only in the bite action's damage, 5 against 6, so the digests
        // must differ and the comparer must name an ability mismatch whose path walks definition
        // id, ability index and action index, each index padded to four digits.
        BossContentManifest local = BossManifestBuilder.Build(new[] { Definition(damage: 5) });
        BossContentManifest remote = BossManifestBuilder.Build(new[] { Definition(damage: 6) });

        BossManifestComparison comparison = BossManifestComparer.Compare(local, remote);

        Assert.NotEqual(local.Definitions[0].DefinitionDigest, remote.Definitions[0].DefinitionDigest);
        Assert.False(comparison.IsCompatible);
        Assert.Equal(BossManifestDifferenceCode.DefinitionAbilityMismatch, comparison.Code);
        Assert.Equal("definitions[tests.sea_serpent].abilities[0000].actions[0000].damage", comparison.Path);
    }

    [Fact]
    public void RepeatReserveIsIdempotentAndOtherKeyConflicts()
    {
        var table = new EncounterReservationTable();

        // The same arguments twice give back the same encounter as an idempotent replay; a third
        // call that changes only the last argument is a conflict, and the table still holds a
        // single encounter.
        EncounterReservationResult created = table.Reserve("e1", "tests.sea_serpent", 7, "spawn-1");
        EncounterReservationResult repeat = table.Reserve("e1", "tests.sea_serpent", 7, "spawn-1");
        EncounterReservationResult conflict = table.Reserve("e1", "tests.sea_serpent", 7, "spawn-2");

        Assert.True(created.WasCreated);
        Assert.Equal(EncounterReservationStatus.Idempotent, repeat.Status);
        Assert.Equal(EncounterOperationCode.IdempotentReplay, repeat.Code);
        Assert.Same(created.Encounter, repeat.Encounter);
        Assert.Equal(EncounterReservationStatus.Conflict, conflict.Status);
        Assert.Equal(EncounterOperationCode.EncounterAlreadyReserved, conflict.Code);
        Assert.Equal(1, table.ActiveCount);
    }
}
