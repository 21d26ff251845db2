/*
 * Checks spawn placement against the host world's level and sea. The cases are ring formations for
 * minions, the resolver's search around obstacles, failure policies and vertical modes, and the
 * boss-body clearance used when a catch trigger replaces a caught fish with a boss. Most cases
 * call SpawnPlacementResolver directly with a UnitySpawnPlacementWorld and a planned point, after
 * a physics step so that newly made rocks are seen. A failed placement returns false with a
 * message, while a failed catch trigger arrives as a rejected event.
 */
using System;
using System.Linq;
using BelteTra.BossMaker;
using BelteTra.BossMaker.Runtime;
using Xunit;
using UnityEngine;

namespace BossMaker.Tests;

/// <summary>
/// Safe placement: formation points, the placement resolver and the prepared body clearance against
/// the host world's level collider (top at y -19.5) and its sea (surface at y 0).
/// </summary>
public sealed class PlacementTests : HostTest
{
    private static BossRegistrationHandle Register(string id, BossPhaseDefinition phase, BossEncounterDefinition encounter = null) =>
        BossRegistry.Register(new BossDefinition
        {
            Id = id,
            DisplayName = "Placed Boss",
            Template = "Shark",
            Phases = new[] { phase },
            Encounter = encounter ?? new BossEncounterDefinition(),
        });

    /// <summary>
    /// The minion count is also the action's alive cap, so every formation point can be filled at
    /// once.
    /// </summary>
    private static BossPhaseDefinition MinionPhase(BossPlacementDefinition placement, BossFormationDefinition formation = null, int count = 5) =>
        new BossPhaseDefinition
        {
            Id = "only",
            TriggerHealthFraction = 1f,
            Actions = new BossActionDefinition[]
            {
                new SpawnMinionsAction
                {
                    Id = "ring", TemplateName = "Mackerel", Count = count, MaxAliveFromThisAction = count,
                    Formation = formation, Placement = placement,
                },
            },
        };

    /// <summary>
    /// A box collider centred on position and scaled to size, so a rock of size 2 spans one unit
    /// either side of its centre.
    /// </summary>
    private static GameObject Rock(Vector3 position, float size)
    {
        var rock = new GameObject("Rock") { layer = 6 };
        rock.AddComponent<BoxCollider>();
        rock.transform.position = position;
        rock.transform.localScale = Vector3.one * size;
        return rock;
    }

    [Fact]
    public void RingOfFiveMinionsLandsAroundTheBoss()
    {
        Register("tests.ring_boss", MinionPhase(new BossPlacementDefinition { Mode = BossPlacementMode.BossRelative },
            new BossFormationDefinition { Kind = BossFormationKind.Ring, Radius = 4f }));
        BossRegistrationHandle socket = Register("tests.socket_boss",
            MinionPhase(new BossPlacementDefinition { Mode = BossPlacementMode.TransformSocket }, count: 2));
        StartHost();
        var centre = new Vector3(0f, -5f, 20f);

        // A fixed encounter id and idempotency key let the test look up this encounter's owned
        // minions.
        BossSpawnResult spawned = BossSpawner.TrySpawn(new BossSpawnRequest { BossId = "tests.ring_boss", Position = centre, EncounterId = "ring-1", IdempotencyKey = "ring-1" });

        Assert.True(spawned.Success, spawned.Message);
        Assert.Equal(5, BossInstances.GetOwnedMinions("ring-1").Count);
        Vector3[] minions = UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsInactive.Exclude)
            .Where(fish => fish.name.StartsWith("Mackerel", StringComparison.Ordinal))
            .Select(fish => fish.transform.position).ToArray();
        Assert.Equal(5, minions.Length);
        Assert.All(minions, point => Assert.InRange((point - centre).magnitude, 3.9f, 4.1f));
        // Angles in the x-z plane are normalised to 0–360 and sorted. Five evenly spaced points
        // sit 72 degrees apart, so each gap must fall between 71 and 73.
        float[] angles = minions.Select(point => (float)(Math.Atan2(point.z - centre.z, point.x - centre.x) * 180d / Math.PI))
            .Select(angle => (angle + 360f) % 360f).OrderBy(angle => angle).ToArray();
        for (int i = 1; i < angles.Length; i++) Assert.InRange(angles[i] - angles[i - 1], 71f, 73f);
        // TransformSocket placement without a SocketPath fails at registration, independently of
        // the ring boss.
        Assert.Equal(BossRegistrationState.Failed, socket.State);
        Assert.Contains("TransformSocket placement requires a safe relative SocketPath.", socket.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void ResolverSearchesAroundObstaclesAndFailsClosedOrFallsBack()
    {
        var resolver = new SpawnPlacementResolver(new UnitySpawnPlacementWorld());
        var planned = new SpawnFormationPoint(new Vector3(10f, -5f, 10f), Quaternion.identity);
        Rock(planned.Position, 2f);
        // One step lets physics register the new rock before the resolver queries it.
        World.Step(1);

        // The planned point lies inside the rock, so success with a clearance of 0.5 means the
        // resolver searched for another point.
        Assert.True(resolver.TryResolve(new BossPlacementDefinition { ClearanceRadius = 0.5f }, planned, planned.Position,
            (Transform)null, null, 7, out SpawnPlacementPose moved, out string error), error);
        // With no search radius the blocked point cannot be moved, so placement fails closed; the
        // legacy fallback instead returns the blocked point unchanged.
        Assert.False(resolver.TryResolve(new BossPlacementDefinition { SearchRadius = 0f }, planned, planned.Position,
            (Transform)null, null, 7, out _, out string blocked));
        Assert.True(resolver.TryResolve(new BossPlacementDefinition { SearchRadius = 0f, FailurePolicy = BossPlacementFailurePolicy.LegacySurfaceFallback },
            planned, planned.Position, (Transform)null, null, 7, out SpawnPlacementPose fallback, out _));
        // A socket placement with no transform has nothing to resolve against, so it fails with
        // the same generic message.
        Assert.False(resolver.TryResolve(new BossPlacementDefinition { Mode = BossPlacementMode.TransformSocket }, planned, planned.Position,
            (Transform)null, null, 7, out _, out string socket));

        // The rock reaches one unit from its centre and the clearance adds 0.5, so the moved point
        // lies about 1.5 or more away horizontally, at the same height.
        Assert.True(new Vector3(moved.Position.x - 10f, 0f, moved.Position.z - 10f).magnitude > 1.4f);
        Assert.Equal(-5f, moved.Position.y);
        Assert.Equal("Requested placement could not be verified within its bounded attempt budget.", blocked);
        Assert.Equal(planned.Position, fallback.Position);
        Assert.Equal("Requested placement could not be verified within its bounded attempt budget.", socket);
    }

    [Fact]
    public void SurfaceAndSeafloorModesMeasureTheWaterAndTheLevel()
    {
        var resolver = new SpawnPlacementResolver(new UnitySpawnPlacementWorld());
        var planned = new SpawnFormationPoint(new Vector3(0f, 3f, 30f), Quaternion.identity);
        World.Step(1);

        Assert.True(resolver.TryResolve(new BossPlacementDefinition { Mode = BossPlacementMode.SurfaceClamped, ClearanceRadius = 1f },
            planned, planned.Position, (Transform)null, null, 1, out SpawnPlacementPose clamped, out string error), error);
        Assert.True(resolver.TryResolve(new BossPlacementDefinition { Mode = BossPlacementMode.VerticalSearch, ClearanceRadius = 1f },
            planned, planned.Position, (Transform)null, null, 1, out SpawnPlacementPose floor, out error), error);
        // A vertical search of only 10 units down from y 3 reaches y -7 and never meets the level,
        // so it fails.
        Assert.False(resolver.TryResolve(new BossPlacementDefinition { Mode = BossPlacementMode.VerticalSearch, VerticalSearchDistance = 10f, SearchRadius = 0f },
            planned, planned.Position, (Transform)null, null, 1, out _, out string shallow));
        var slopePoint = new SpawnFormationPoint(new Vector3(20f, 3f, 30f), Quaternion.identity);
        // Tilted by 30 degrees, the rock gives a sloped surface under the point, and with no
        // horizontal search the placement is refused there.
        Rock(new Vector3(20f, -16f, 30f), 4f).transform.rotation = Quaternion.Euler(30f, 0f, 0f);
        World.Step(1);
        Assert.False(resolver.TryResolve(new BossPlacementDefinition { Mode = BossPlacementMode.VerticalSearch, ClearanceRadius = 1f, SearchRadius = 0f },
            slopePoint, slopePoint.Position, (Transform)null, null, 1, out _, out string slope));

        // Surface clamping puts the point its clearance of 1 below the surface at 0. The vertical
        // search finds the level top at -19.5 and stands 1 above it, at -18.5.
        Assert.Equal(-1f, clamped.Position.y);
        Assert.Equal(-18.5f, floor.Position.y, 3);
        Assert.Equal("Requested placement could not be verified within its bounded attempt budget.", shallow);
        Assert.Equal("Requested placement could not be verified within its bounded attempt budget.", slope);
    }

    [Fact]
    public void BodyClearanceSurfacesTheReplacementBossBelowTheWaterOrKeepsTheCatch()
    {
        var events = new System.Collections.Generic.List<BossCatchTriggerEventArgs>();
        Register("tests.surface_boss", new BossPhaseDefinition { Id = "only", TriggerHealthFraction = 1f }, new BossEncounterDefinition
        {
            CatchTriggers = new[]
            {
                new BossCatchTriggerDefinition
                {
                    Id = "s", CaughtTemplate = "Cod", MaxActivations = 0, ReplaceCatch = true,
                    Placement = new BossPlacementDefinition { UseBossBodyClearance = true, ClearanceRadius = 0.5f },
                },
            },
        });
        BossEvents.CatchTriggerActivated += (_, e) => events.Add(e);
        BossEvents.CatchTriggerRejected += (_, e) => events.Add(e);
        StartHost();
        World.Step(150);
        // Adds the Cod to the worm's creatures, matching the trigger's CaughtTemplate.
        World.Worm.Creatures.Add(World.Cod);
        var rod = (FishingRod)ItemManager.Instance.SpawnNewItem(World.RodPrefab, new Vector3(0f, 1f, -4f), Quaternion.identity);
        World.Step(2);
        rod.PickUp(Player.LocalPlayer, false, false);
        LayerMask boats = GameInfo.BoatLayer;
        try
        {
            // With an empty boat layer mask, the first catch is expected to be refused with a
            // message about terrain and boat layers; with bit 7 set, the second catch activates.
            GameInfo.BoatLayer = 0;
            rod.Cast(new Vector3(0f, -2f, 5f));
            Assert.True(World.StepUntil(() => events.Count == 1, 200));
            rod.Reel();
            GameInfo.BoatLayer = 1 << 7;
            rod.Cast(new Vector3(0f, -2f, 5f));
            Assert.True(World.StepUntil(() => events.Count == 2, 200));
        }
        finally
        {
            // GameInfo.BoatLayer is shared static state, so it is restored even if a wait fails.
            GameInfo.BoatLayer = boats;
        }

        Assert.Equal(BossCatchTriggerResultCode.SpawnLocationUnavailable, events[0].ResultCode);
        Assert.Contains("terrain and boat collision layers", events[0].Message, StringComparison.Ordinal);
        Assert.Equal(BossCatchTriggerResultCode.Activated, events[1].ResultCode);
        BossInstanceHandle boss = Assert.Single(BossInstances.All);
        Bounds body = boss.GameObject.GetComponent<Collider>().bounds;
        // The whole body of the replacement boss, not just its centre, must sit at least the 0.5
        // clearance below the water height, within a 0.01 tolerance.
        Assert.True(body.max.y <= WaterManager.WaterHeight - 0.5f + 0.01f, "body top " + body.max.y);
    }
}
