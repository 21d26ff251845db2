/*
 * Checks that encounter ownership forms a forest and returns each tree as a list in a fixed order.
 * It also publishes a staged set of objects only if all of them are usable before publishing.
 * Components validates the identities and single-owner edges, then walks each unowned identity
 * depth-first. TryPublish checks, publishes and rechecks the indices in three passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Plans restore ownership as trees of encounter identities.
/// </summary>
internal static class BossPersistenceGraphPlanner
{
    internal static IReadOnlyList<IReadOnlyList<string>> Components(
        IEnumerable<string> encounterIds,
        IEnumerable<(string ParentId, string ChildId)> edges)
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var id in encounterIds)
        {
            // Identities are sorted ordinally, so the output order does not depend on the input
            // order; an invalid token, a duplicate or a 129th identity throws.
            if (!CheckpointCopies.IsToken(id, 128) || !ids.Add(id) || ids.Count > 128)
            {
                throw new InvalidOperationException("The restore graph contains invalid or duplicate encounter identities.");
            }
        }
        var children = ids.ToDictionary(id => id, _ => new SortedSet<string>(StringComparer.Ordinal),
            StringComparer.Ordinal);
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            // Each edge must join two known, distinct identities, and a child may appear in only
            // one edge, so every node has at most one owner.
            if (!ids.Contains(edge.ParentId) || !ids.Contains(edge.ChildId) ||
                edge.ParentId == edge.ChildId || owners.ContainsKey(edge.ChildId))
            {
                throw new InvalidOperationException("A restore graph child is missing, cyclic, or has multiple owners.");
            }
            owners.Add(edge.ChildId, edge.ParentId);
            children[edge.ParentId].Add(edge.ChildId);
        }

        var result = new List<IReadOnlyList<string>>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Roots are the identities with no owner, taken in sorted order. Example: ids a, b and c
        // with edges (a,b) and (b,c) give one component [a, b, c].
        foreach (var root in ids.Where(id => !owners.ContainsKey(id)))
        {
            var component = new List<string>();
            Visit(root, children, visited, component);
            result.Add(component.AsReadOnly());
        }
        // Nodes on a cycle all have owners, so no root reaches them. With edges (a,b) and (b,a)
        // there is no root, visited stays at 0 against 2 ids, and this throws.
        if (visited.Count != ids.Count) throw new InvalidOperationException("The restore graph contains an ownership cycle.");
        return result.AsReadOnly();
    }

    private static void Visit(
        string id,
        IReadOnlyDictionary<string, SortedSet<string>> children,
        ISet<string> visited,
        ICollection<string> component)
    {
        // Preorder walk: a parent is listed before its children, and children follow sorted order.
        if (!visited.Add(id)) throw new InvalidOperationException("A restore graph node was visited more than once.");
        component.Add(id);
        foreach (var child in children[id]) Visit(child, children, visited, component);
    }
}

/// <summary>
/// Publishes a fully-staged graph after rechecking every retained native object.
/// </summary>
internal static class BossPersistencePublicationBatch
{
    internal static bool TryPublish(
        int count,
        Func<int, bool> usable,
        BossPersistencePublishStep publish,
        out string error)
    {
        // A count of zero skips every loop and returns true with an empty error.
        error = string.Empty;
        if (count < 0 || count > 128)
        {
            error = "The staged restore graph exceeds its bounded capacity.";
            return false;
        }
        for (var index = 0; index < count; index++)
        {
            if (!usable(index))
            {
                error = "A staged restore graph object is no longer usable.";
                return false;
            }
        }
        // Publishing starts only after every index is usable. A failing step returns at once with
        // its own error, and this method does not undo earlier steps.
        for (var index = 0; index < count; index++)
        {
            if (!publish(index, out error)) return false;
        }
        // The final pass catches objects that became unusable during publishing.
        for (var index = 0; index < count; index++)
        {
            if (!usable(index))
            {
                error = "The restore graph changed during publication.";
                return false;
            }
        }
        return true;
    }
}
