/*
 * Measures the solid collision body of an inactive boss prefab once, then uses that measurement to
 * test a spawn pose under the water and to check the spawned instance against it. TryCreate reads
 * the game's Item collider activation fields by reflection to learn which disabled colliders
 * switch on at spawn. It then merges every solid, initially active collider shape into one hull
 * relative to the root's position and rotation. TryResolveSurfaceCandidate rotates that hull,
 * samples the lowest water over its footprint, plans the pose and requires an empty
 * terrain-and-boat overlap. TryVerifyLiveSurfaceBody later compares the live instance's collider
 * bounds with the planned hull and repeats the water and overlap checks; both methods reuse the
 * same overlap buffer.
 */
namespace BelteTra.BossMaker.Runtime;

internal sealed class PreparedBossBodyClearance
{
    /// <summary>
    /// Upper bound on colliders inspected in the prefab, in the native activation list and on the
    /// live instance; larger bodies fail rather than being partly measured.
    /// </summary>
    private const int MaximumColliders = 64;
    /// <summary>
    /// Size of the reused overlap buffer shared by the placement check and the live check.
    /// </summary>
    private const int QueryCapacity = 32;
    /// <summary>
    /// Margin added around the hull on every axis for obstacle queries; it is also the allowed
    /// drift of the live body beyond the planned hull.
    /// </summary>
    private const float ObstaclePadding = 0.1f;
    /// <summary>
    /// Union of the prepared solid collider shapes, relative to the prefab root's position and
    /// rotation but keeping the root's scale; validated by IsValidHull before construction.
    /// </summary>
    private readonly UnityEngine.Bounds _rootBounds;
    private readonly UnityEngine.Collider[] _overlaps = new UnityEngine.Collider[QueryCapacity];
    private readonly System.Collections.Generic.List<UnityEngine.Collider> _liveColliders = new(MaximumColliders);

    private PreparedBossBodyClearance(UnityEngine.Bounds rootBounds)
    {
        _rootBounds = rootBounds;
    }

    /// <summary>
    /// Requires an inactive prefab, so the inspection sees its pre-spawn state. A collider counts
    /// when it is enabled or in the native activation set, is not a trigger, and every object from
    /// it up to the root is activeSelf. Any unsupported shape aborts the whole inspection instead
    /// of being left out, and exceptions become an error message rather than escaping.
    /// </summary>
    internal static bool TryCreate(
        UnityEngine.GameObject prefab,
        out PreparedBossBodyClearance clearance,
        out string error)
    {
        clearance = null;
        error = string.Empty;
        try
        {
            if (prefab == null || prefab.activeInHierarchy)
            {
                error = "Body clearance requires an inactive prepared prefab.";
                return false;
            }

            UnityEngine.Transform root = prefab.transform;
            if (!TryGetNativeSpawnColliders(prefab, out var enabled, out error))
            {
                return false;
            }
            UnityEngine.Collider[] colliders = prefab
                .GetComponentsInChildren<UnityEngine.Collider>(true);
            if (colliders.Length > MaximumColliders)
            {
                error = "Prepared body exceeds the bounded collider inspection budget.";
                return false;
            }

            // Inverse of the root's position and rotation only, so shapes come out in root space
            // while world scale stays in each collider's measured size.
            UnityEngine.Matrix4x4 inversePose = UnityEngine.Matrix4x4.TRS(
                root.position,
                root.rotation,
                UnityEngine.Vector3.one).inverse;
            UnityEngine.Bounds hull = default;
            bool found = false;
            foreach (UnityEngine.Collider collider in colliders)
            {
                if (collider == null || (!collider.enabled && !enabled.Contains(collider))
                    || collider.isTrigger || !IsInitiallyActive(collider.transform, root))
                {
                    continue;
                }
                if (!TryReadShape(collider, inversePose, out UnityEngine.Bounds shape))
                {
                    error = "Prepared body contains an unsupported or invalid solid collider: "
                        + collider.GetType().Name;
                    return false;
                }
                // The first shape seeds the hull, because encapsulating into a default Bounds
                // would also stretch the hull to reach the origin.
                if (found)
                {
                    hull.Encapsulate(shape);
                }
                else
                {
                    hull = shape;
                    found = true;
                }
            }
            if (!found || !SurfaceBodyPlacementMath.IsValidHull(hull))
            {
                error = "Prepared body has no finite, bounded, non-degenerate initial solid hull.";
                return false;
            }

            clearance = new PreparedBossBodyClearance(hull);
            return true;
        }
        catch (System.Exception exception)
        {
            error = "Prepared body inspection failed: " + exception.GetType().Name
                + ": " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Runs once the instance is active at the planned pose. It fails when the live solid collider
    /// bounds leave the planned hull by more than ObstaclePadding, or when their top is not
    /// minimumSurfaceGap under the lowest sampled water. It also fails when the relocation guard
    /// rejects the root position, or when the padded live box overlaps terrain or a boat outside
    /// the instance's own hierarchy.
    /// </summary>
    internal bool TryVerifyLiveSurfaceBody(
        UnityEngine.GameObject instance,
        SpawnPlacementPose plannedPose,
        float minimumSurfaceGap,
        out string error)
    {
        error = string.Empty;
        try
        {
            if (instance == null || !instance.activeInHierarchy
                || !SurfaceBodyPlacementMath.IsSafePosition(plannedPose.Position)
                || !SurfaceBodyPlacementMath.IsFinite(minimumSurfaceGap)
                || minimumSurfaceGap < 0.25f
                || !SurfaceBodyPlacementMath.TryRotateHull(_rootBounds, plannedPose.Rotation, out UnityEngine.Bounds plannedHull))
            {
                error = "The live boss body or its planned surface pose is unavailable.";
                return false;
            }

            UnityEngine.Transform root = instance.transform;
            // The planned hull placed at the planned root position: the world box the live body is
            // expected to stay within.
            UnityEngine.Bounds expected = new(
                plannedPose.Position + plannedHull.center,
                plannedHull.size);
            _liveColliders.Clear();
            // Includes colliders on inactive children, so the count limit covers the whole
            // hierarchy; inactive or disabled ones are skipped below.
            instance.GetComponentsInChildren(true, _liveColliders);
            if (_liveColliders.Count > MaximumColliders)
            {
                error = "The spawned boss exceeds the bounded live collider inspection budget.";
                return false;
            }

            bool found = false;
            UnityEngine.Bounds actual = default;
            foreach (UnityEngine.Collider collider in _liveColliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger
                    || !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }
                UnityEngine.Bounds bounds = collider.bounds;
                if (!SurfaceBodyPlacementMath.IsValidWorldHull(bounds))
                {
                    error = "A live solid collider has no verified finite native body bounds.";
                    return false;
                }
                if (!found)
                {
                    actual = bounds;
                    found = true;
                }
                else
                {
                    actual.Encapsulate(bounds);
                }
            }
            if (!found || !SurfaceBodyPlacementMath.IsContainedHull(
                    expected,
                    actual,
                    ObstaclePadding))
            {
                error = "The native initial boss body changed beyond its verified prepared surface hull.";
                return false;
            }

            // Water is sampled over the live bounds rather than the planned ones, so the check
            // applies to where the body actually ended up.
            if (!TryGetConservativeWaterHeight(actual.center, actual.extents, out float waterHeight)
                || !SurfaceBodyPlacementMath.IsSubmergedHull(
                    actual,
                    waterHeight,
                    minimumSurfaceGap))
            {
                error = "The complete live boss body does not retain its required water clearance.";
                return false;
            }
            if (!NativeSurfaceRelocationGuard.TryVerifyPosition(
                    root.position,
                    out error))
            {
                return false;
            }

            int terrainMask = (int)global::GameInfo.LevelLayer;
            int boatMask = (int)global::GameInfo.BoatLayer;
            if (terrainMask == 0 || boatMask == 0)
            {
                error = "Live surface verification could not resolve terrain and boat collision layers.";
                return false;
            }
            int count = UnityEngine.Physics.OverlapBoxNonAlloc(
                actual.center,
                actual.extents + UnityEngine.Vector3.one * ObstaclePadding,
                _overlaps,
                UnityEngine.Quaternion.identity,
                terrainMask | boatMask,
                UnityEngine.QueryTriggerInteraction.Ignore);
            // UnityAquaticRecoveryWorld.IsCompleteQueryCount decides whether the count proves that
            // the buffer held every hit; only then can the loop below rely on no outside collider
            // having been missed.
            if (!UnityAquaticRecoveryWorld.IsCompleteQueryCount(
                count,
                _overlaps.Length))
            {
                error = "The live surface clearance query was incomplete.";
                return false;
            }
            for (int index = 0; index < count; index++)
            {
                UnityEngine.Collider collider = _overlaps[index];
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                UnityEngine.Transform colliderTransform = collider.transform;
                // The box also returns the boss's own colliders when they sit on these layers;
                // only colliders outside the instance root block the spawn.
                if (colliderTransform != root && !colliderTransform.IsChildOf(root))
                {
                    error = "The complete live boss body overlaps terrain or a boat before catch replacement.";
                    return false;
                }
            }
            return true;
        }
        catch (System.Exception exception)
        {
            error = "Live surface body verification failed: " + exception.GetType().Name
                + ": " + exception.Message;
            return false;
        }
        finally
        {
            // The list is emptied on every exit so the reused buffer keeps no references to the
            // instance between calls.
            _liveColliders.Clear();
        }
    }

    /// <summary>
    /// Reads the Item component's private _worldColliders array and _pickUpCollider field by
    /// reflection, and fails if either is missing or has an unexpected type. Every listed collider
    /// must be non-null and belong to the prefab's own hierarchy; the result is the set of
    /// colliders that count as enabled even while they are disabled on the prefab.
    /// </summary>
    private static bool TryGetNativeSpawnColliders(
        UnityEngine.GameObject prefab,
        out System.Collections.Generic.HashSet<UnityEngine.Collider> enabled,
        out string error)
    {
        enabled = new System.Collections.Generic.HashSet<UnityEngine.Collider>();
        error = string.Empty;
        global::Item item = prefab.GetComponent<global::Item>();
        System.Reflection.FieldInfo worldColliders = typeof(global::Item).GetField(
            "_worldColliders",
            System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
        System.Reflection.FieldInfo pickUpCollider = typeof(global::Item).GetField(
            "_pickUpCollider",
            System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
        if (item == null || worldColliders == null
            || worldColliders.FieldType != typeof(UnityEngine.Collider[])
            || pickUpCollider == null
            || !typeof(UnityEngine.Collider).IsAssignableFrom(pickUpCollider.FieldType)
            || worldColliders.GetValue(item) is not UnityEngine.Collider[] activations)
        {
            error = "The audited native initial collider activation fields are unavailable.";
            return false;
        }
        if (activations.Length > MaximumColliders)
        {
            error = "The native initial collider activation set exceeds the bounded budget.";
            return false;
        }
        foreach (UnityEngine.Collider activation in activations)
        {
            if (activation == null)
            {
                error = "The native initial collider activation set contains an unavailable collider.";
                return false;
            }
            if (!BelongsToRoot(activation, prefab.transform))
            {
                error = "A native initial collider activation references a different root.";
                return false;
            }
            enabled.Add(activation);
        }
        if (pickUpCollider.GetValue(item) is not UnityEngine.Collider trigger
            || trigger == null)
        {
            error = "The required native pickup collider is unavailable.";
            return false;
        }
        if (!BelongsToRoot(trigger, prefab.transform))
        {
            error = "The native pickup collider references a different root.";
            return false;
        }
        // The pickup collider joins the set, but TryCreate's isTrigger check still skips it when
        // it is a trigger.
        enabled.Add(trigger);
        return true;
    }

    private static bool BelongsToRoot(UnityEngine.Collider collider, UnityEngine.Transform root)
    {
        return collider.transform == root || collider.transform.IsChildOf(root);
    }

    /// <summary>
    /// Checks one horizontal candidate for one rotation. On failure pose is always default and
    /// error names the stage that refused. On success pose puts the hull's top minimumSurfaceGap
    /// under the lowest water sampled across the body, and the padded hull box is free of terrain
    /// and boats.
    /// </summary>
    internal bool TryResolveSurfaceCandidate(
        UnityEngine.Vector3 horizontalPosition,
        UnityEngine.Quaternion rotation,
        float minimumSurfaceGap,
        out SpawnPlacementPose pose,
        out string error)
    {
        pose = default;
        error = string.Empty;

        try
        {
            if (!SurfaceBodyPlacementMath.TryRotateHull(
                    _rootBounds,
                    rotation,
                    out UnityEngine.Bounds hull))
            {
                error = "Prepared body rotation did not yield a verified hull.";
                return false;
            }

            int terrainMask = (int)global::GameInfo.LevelLayer;
            int boatMask = (int)global::GameInfo.BoatLayer;
            if (terrainMask == 0 || boatMask == 0)
            {
                error = "Surface placement could not resolve both terrain and boat collision layers.";
                return false;
            }
            // Water is sampled over the rotated hull's footprint at the candidate position, before
            // the vertical placement is known.
            if (!TryGetConservativeWaterHeight(
                    horizontalPosition + hull.center,
                    hull.extents,
                    out float waterHeight))
            {
                error = "Surface placement could not sample finite water across the prepared body.";
                return false;
            }
            // TryPlanSurfacePose rotates the hull again from _rootBounds, giving the same box as
            // above, and also returns the query box at its final depth.
            if (!SurfaceBodyPlacementMath.TryPlanSurfacePose(
                    _rootBounds,
                    horizontalPosition,
                    rotation,
                    waterHeight,
                    minimumSurfaceGap,
                    out pose,
                    out UnityEngine.Vector3 queryCenter,
                    out UnityEngine.Vector3 queryExtents))
            {
                error = "Surface placement left the verified finite world bounds.";
                return false;
            }
            if (!NativeSurfaceRelocationGuard.TryVerifyPosition(
                    pose.Position,
                    out error))
            {
                pose = default;
                return false;
            }

            // The rotated hull is already world-axis aligned, so an unrotated box covers it; the
            // padding also catches obstacles that would only nearly touch the body.
            int count = UnityEngine.Physics.OverlapBoxNonAlloc(
                queryCenter,
                queryExtents + UnityEngine.Vector3.one * ObstaclePadding,
                _overlaps,
                UnityEngine.Quaternion.identity,
                terrainMask | boatMask,
                UnityEngine.QueryTriggerInteraction.Ignore);
            // Any hit at all rejects the candidate, even one that only reaches into the padding.
            if (!SurfaceBodyPlacementMath.IsClearQuery(count, _overlaps.Length))
            {
                pose = default;
                error = "The complete prepared body intersects terrain or a boat.";
                return false;
            }
            return true;
        }
        catch (System.Exception exception)
        {
            pose = default;
            error = "Surface body probe failed: " + exception.GetType().Name
                + ": " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Walks from the collider's object up through its parents; every node up to and including the
    /// root must be activeSelf, and a chain that never reaches the root returns false.
    /// </summary>
    private static bool IsInitiallyActive(
        UnityEngine.Transform transform,
        UnityEngine.Transform root)
    {
        for (UnityEngine.Transform node = transform; node != null; node = node.parent)
        {
            if (!node.gameObject.activeSelf)
            {
                return false;
            }
            if (node == root)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Produces a root-space box enclosing one collider. Spheres use the radius times the largest
    /// absolute lossy scale, centered at the transformed sphere center. Capsules get a box built
    /// around their rotated axis, and boxes and meshes transform their local bounds. Non-positive
    /// or non-finite sizes, bad capsule directions, mesh colliders without a mesh and any other
    /// collider type all fail.
    /// </summary>
    private static bool TryReadShape(
        UnityEngine.Collider collider,
        UnityEngine.Matrix4x4 inversePose,
        out UnityEngine.Bounds shape)
    {
        shape = default;
        UnityEngine.Transform transform = collider.transform;
        UnityEngine.Matrix4x4 local = inversePose * transform.localToWorldMatrix;
        UnityEngine.Vector3 scale = transform.lossyScale;
        scale = new UnityEngine.Vector3(
            System.Math.Abs(scale.x),
            System.Math.Abs(scale.y),
            System.Math.Abs(scale.z));
        if (!SurfaceBodyPlacementMath.IsFinite(scale)
            || scale.x <= 0f || scale.y <= 0f || scale.z <= 0f)
        {
            return false;
        }
        UnityEngine.Matrix4x4 relativeRotation = inversePose
            * UnityEngine.Matrix4x4.TRS(UnityEngine.Vector3.zero, transform.rotation, UnityEngine.Vector3.one);

        if (collider is UnityEngine.SphereCollider sphere)
        {
            if (!SurfaceBodyPlacementMath.IsPositive(sphere.radius))
            {
                return false;
            }
            float radius = sphere.radius
                * System.Math.Max(scale.x, System.Math.Max(scale.y, scale.z));
            shape = new UnityEngine.Bounds(
                local.MultiplyPoint3x4(sphere.center),
                UnityEngine.Vector3.one * (radius * 2f));
            return SurfaceBodyPlacementMath.IsValidHull(shape);
        }

        if (collider is UnityEngine.CapsuleCollider capsule)
        {
            if (!SurfaceBodyPlacementMath.IsPositive(capsule.radius)
                || !SurfaceBodyPlacementMath.IsPositive(capsule.height)
                || capsule.direction < 0 || capsule.direction > 2)
            {
                return false;
            }
            UnityEngine.Vector3 axis = capsule.direction == 0
                ? UnityEngine.Vector3.right
                : capsule.direction == 1
                    ? UnityEngine.Vector3.up
                    : UnityEngine.Vector3.forward;
            float axisScale = capsule.direction == 0 ? scale.x
                : capsule.direction == 1 ? scale.y
                : scale.z;
            float perpendicular = capsule.direction == 0
                ? System.Math.Max(scale.y, scale.z)
                : capsule.direction == 1
                    ? System.Math.Max(scale.x, scale.z)
                    : System.Math.Max(scale.x, scale.y);
            // The radius grows with the larger of the two cross-axis scales. Half of the straight
            // part is half the scaled height minus that radius, never below zero. Example: height
            // 4, radius 1 and unit scale along y with no rotation give segment 1 and extents (1,
            // 2, 1).
            float radius = capsule.radius * perpendicular;
            float segment = System.Math.Max(
                0f,
                capsule.height * axisScale * 0.5f - radius);
            // The absolute rotated axis spreads the segment over the root axes, while the radius
            // is added on every axis whatever the orientation.
            UnityEngine.Vector3 rotatedAxis = relativeRotation.MultiplyVector(axis);
            UnityEngine.Vector3 projected = new(
                System.Math.Abs(rotatedAxis.x),
                System.Math.Abs(rotatedAxis.y),
                System.Math.Abs(rotatedAxis.z));
            UnityEngine.Vector3 extents = projected * segment
                + UnityEngine.Vector3.one * radius;
            shape = new UnityEngine.Bounds(
                local.MultiplyPoint3x4(capsule.center),
                extents * 2f);
            return SurfaceBodyPlacementMath.IsValidHull(shape);
        }

        UnityEngine.Bounds colliderBounds;
        if (collider is UnityEngine.BoxCollider box)
        {
            colliderBounds = new UnityEngine.Bounds(box.center, box.size);
        }
        else if (collider is UnityEngine.MeshCollider meshCollider
            && meshCollider.sharedMesh != null)
        {
            colliderBounds = meshCollider.sharedMesh.bounds;
        }
        else
        {
            return false;
        }
        // The local bounds are enclosed once through the full local-to-root matrix and once
        // through a TRS rebuilt from world position, rotation and lossy scale, and the union of
        // both boxes is kept.
        if (!SurfaceBodyPlacementMath.TryTransformHull(colliderBounds, local, out shape))
        {
            return false;
        }
        UnityEngine.Matrix4x4 pose = inversePose * UnityEngine.Matrix4x4.TRS(
            transform.position,
            transform.rotation,
            transform.lossyScale);
        if (!SurfaceBodyPlacementMath.TryTransformHull(colliderBounds, pose, out UnityEngine.Bounds transformedBounds))
        {
            return false;
        }
        shape.Encapsulate(transformedBounds);
        return SurfaceBodyPlacementMath.IsValidHull(shape);
    }

    /// <summary>
    /// Returns the lowest of the global water height and five samples: the center and four
    /// horizontal corners of the extents box. Sample 1 is at (-x,+z), 2 at (+x,+z), 3 at (-x,-z)
    /// and 4 at (+x,-z). Taking the minimum places the hull against the lowest water over its
    /// footprint, and any non-finite sample fails the whole call.
    /// </summary>
    private static bool TryGetConservativeWaterHeight(
        UnityEngine.Vector3 center,
        UnityEngine.Vector3 extents,
        out float height)
    {
        height = 0f;
        if (!SurfaceBodyPlacementMath.IsSafePosition(center)
            || !SurfaceBodyPlacementMath.IsFinite(extents))
        {
            return false;
        }
        float waterHeight = global::WaterManager.WaterHeight;
        if (!SurfaceBodyPlacementMath.IsFinite(waterHeight))
        {
            return false;
        }
        height = waterHeight;
        for (int sample = 0; sample < 5; sample++)
        {
            UnityEngine.Vector3 probe = center;
            if (sample > 0)
            {
                probe.x += ((sample & 1) == 0) ? extents.x : -extents.x;
                probe.z += sample <= 2 ? extents.z : -extents.z;
            }
            float sampleHeight = global::WaterManager.GetWaterHeight(probe);
            if (!SurfaceBodyPlacementMath.IsFinite(sampleHeight))
            {
                return false;
            }
            height = System.Math.Min(height, sampleHeight);
        }
        return true;
    }
}
