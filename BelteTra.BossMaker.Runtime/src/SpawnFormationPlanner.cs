/*
 * Turns a formation definition, a count, an origin and a forward direction into spawn poses, using
 * only arithmetic on the XZ plane. Plan flattens and normalizes forward, picks a layout by the
 * definition's Kind, and each layout fills one point per index. The random disc is reproducible
 * from its seed, the ring, line and cone layouts are fully determined by their inputs, and the
 * socket layout only attaches configured socket paths. RotatePlanar, LookRotation and
 * NormalizePlanar keep every direction horizontal and fall back to world forward when a vector is
 * too short to normalize.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteTra.BossMaker.Runtime
{
    /// <summary>
    /// One planned pose; SocketPath is set only by the socket layout and is null for every other
    /// layout.
    /// </summary>
    internal readonly struct SpawnFormationPoint
    {
        internal SpawnFormationPoint(Vector3 position, Quaternion rotation, string socketPath = null)
        {
            Position = position;
            Rotation = rotation;
            SocketPath = socketPath;
        }

        internal Vector3 Position { get; }
        internal Quaternion Rotation { get; }
        internal string SocketPath { get; }
    }

    /// <summary>
    /// Pure planar placement arithmetic. This intentionally has no raycasts, navigation sampling, animal discovery,
    /// or mutation.
    /// </summary>
    internal static class DeterministicSpawnFormationPlanner
    {
        internal static IReadOnlyList<SpawnFormationPoint> Plan(
            BossFormationDefinition definition,
            int count,
            float legacySpawnRadius,
            int deterministicSeed,
            Vector3 origin,
            Vector3 forward)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            // Zero yields a shared empty array before the definition is inspected; negative counts
            // throw.
            if (count == 0) return Array.Empty<SpawnFormationPoint>();
            forward = NormalizePlanar(forward);
            // A missing definition means the legacy disc, and that layout reads legacySpawnRadius
            // directly, so the Radius set here does not drive it.
            BossFormationDefinition safeDefinition = definition
                ?? new BossFormationDefinition { Kind = BossFormationKind.LegacyRandomDisc, Radius = legacySpawnRadius };
            switch (safeDefinition.Kind)
            {
                case BossFormationKind.LegacyRandomDisc:
                    return LegacyRandomDisc(count, legacySpawnRadius, deterministicSeed, origin);
                case BossFormationKind.Ring:
                    return Ring(count, safeDefinition, origin, forward);
                case BossFormationKind.Line:
                    return Line(count, safeDefinition, origin, forward);
                case BossFormationKind.Cone:
                    return Cone(count, safeDefinition, origin, forward);
                case BossFormationKind.Sockets:
                    return Sockets(count, safeDefinition, origin, forward);
                default:
                    // Unrecognized kinds produce no points rather than throwing.
                    return Array.Empty<SpawnFormationPoint>();
            }
        }

        private static IReadOnlyList<SpawnFormationPoint> LegacyRandomDisc(
            int count, float radius, int seed, Vector3 origin)
        {
            var points = new SpawnFormationPoint[count];
            // Seeded System.Random, so the same seed, count, radius and origin reproduce the same
            // points.
            var random = new System.Random(seed);
            for (int i = 0; i < count; i++)
            {
                double theta = random.NextDouble() * Math.PI * 2.0;
                // The square root spreads points evenly by area instead of clustering them near
                // the centre; each point is also lifted 0.5 above the origin height and gets no
                // rotation.
                double distance = Math.Sqrt(random.NextDouble()) * radius;
                Vector3 position = origin + new Vector3(
                    (float)Math.Cos(theta) * (float)distance, 0.5f, (float)Math.Sin(theta) * (float)distance);
                points[i] = new SpawnFormationPoint(position, Quaternion.identity);
            }

            return points;
        }

        private static IReadOnlyList<SpawnFormationPoint> Ring(
            int count, BossFormationDefinition definition, Vector3 origin, Vector3 forward)
        {
            var points = new SpawnFormationPoint[count];
            for (int i = 0; i < count; i++)
            {
                // Angles are spread evenly from the yaw offset. Example: count 4 with offset 0
                // gives 0, 90, 180 and 270 degrees from forward.
                float degrees = definition.YawOffsetDegrees + (360f * i / count);
                Vector3 direction = RotatePlanar(forward, degrees);
                Vector3 position = origin + direction * definition.Radius;
                // FaceCenter turns each point toward the origin; otherwise it faces outward along
                // its spoke.
                Vector3 facing = definition.FaceCenter ? -direction : direction;
                points[i] = new SpawnFormationPoint(position, LookRotation(facing, forward));
            }
            return points;
        }

        private static IReadOnlyList<SpawnFormationPoint> Line(
            int count, BossFormationDefinition definition, Vector3 origin, Vector3 forward)
        {
            Vector3 aimed = RotatePlanar(forward, definition.YawOffsetDegrees);
            // Perpendicular to the aimed direction; for aimed (0, 0, 1) it is (1, 0, 0), so the
            // line runs across the aim rather than along it.
            Vector3 lateral = new Vector3(aimed.z, 0f, -aimed.x);
            var points = new SpawnFormationPoint[count];
            // Centres the line on the origin. Example: count 3 with spacing 2 gives offsets -2, 0
            // and 2, and count 2 with spacing 2 gives -1 and 1.
            float middle = (count - 1) * 0.5f;
            for (int i = 0; i < count; i++)
            {
                Vector3 position = origin + lateral * ((i - middle) * definition.Spacing);
                Vector3 toCenter = origin - position;
                // With an odd count the middle point sits on the origin, so toCenter is zero and
                // LookRotation falls back to forward.
                Vector3 facing = definition.FaceCenter ? toCenter : aimed;
                points[i] = new SpawnFormationPoint(position, LookRotation(facing, forward));
            }
            return points;
        }

        private static IReadOnlyList<SpawnFormationPoint> Cone(
            int count, BossFormationDefinition definition, Vector3 origin, Vector3 forward)
        {
            var points = new SpawnFormationPoint[count];
            Vector3 centerDirection = RotatePlanar(forward, definition.YawOffsetDegrees);
            for (int i = 0; i < count; i++)
            {
                // t runs from 0 to 1 across the arc, so the cone splits evenly around its centre.
                // Example: count 3 with 60 degrees gives -30, 0 and 30; a single point gets t 0.5
                // and sits on the centre direction.
                float t = count == 1 ? 0.5f : (float)i / (count - 1);
                float local = (t - 0.5f) * definition.AngleDegrees;
                Vector3 direction = RotatePlanar(centerDirection, local);
                Vector3 position = origin + direction * definition.Radius;
                Vector3 facing = definition.FaceCenter ? -direction : direction;
                points[i] = new SpawnFormationPoint(position, LookRotation(facing, forward));
            }
            return points;
        }

        /// <summary>
        /// Socket points stay at the origin facing forward and only carry their configured socket path.
        /// </summary>
        private static IReadOnlyList<SpawnFormationPoint> Sockets(
            int count, BossFormationDefinition definition, Vector3 origin, Vector3 forward)
        {
            var points = new SpawnFormationPoint[count];
            for (int i = 0; i < count; i++)
            {
                // Indices past the configured socket list, or a missing list, get a null path.
                string path = definition.SocketPaths != null && i < definition.SocketPaths.Count ? definition.SocketPaths[i] : null;
                points[i] = new SpawnFormationPoint(origin, LookRotation(forward, Vector3.forward), path);
            }
            return points;
        }

        private static Vector3 RotatePlanar(Vector3 forward, float degrees)
        {
            double radians = degrees * (Math.PI / 180.0);
            float sin = (float)Math.Sin(radians), cos = (float)Math.Cos(radians);
            // Rotates about the vertical axis; for forward (0, 0, 1) and 90 degrees the result is
            // (1, 0, 0), so positive angles turn toward +X.
            return NormalizePlanar(new Vector3(forward.x * cos + forward.z * sin, 0f, forward.z * cos - forward.x * sin));
        }

        private static Quaternion LookRotation(Vector3 direction, Vector3 fallback)
        {
            direction = NormalizePlanar(direction.sqrMagnitude <= 1e-6f ? fallback : direction);
            // Builds a pure yaw quaternion: atan2(x, z) is the heading measured from +Z, halved
            // for the Y and W parts. Example: direction (1, 0, 0) gives a 90 degree yaw.
            double half = Math.Atan2(direction.x, direction.z) * 0.5;
            return new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        }

        private static Vector3 NormalizePlanar(Vector3 value)
        {
            value.y = 0f;
            double lengthSquared = (double)value.x * value.x + (double)value.z * value.z;
            // Vertical or near-zero vectors give no heading, so world forward is returned.
            if (lengthSquared <= 1e-6) return Vector3.forward;
            double inverse = 1.0 / Math.Sqrt(lengthSquared);
            return new Vector3((float)(value.x * inverse), 0f, (float)(value.z * inverse));
        }
    }
}
