/*
 * Orders a batch of renames so that an item whose destination is another item's current source
 * runs only after that item has freed the name. Paths are compared as full paths, ignoring case.
 * Duplicate sources or destinations, or a ring of dependencies, throw IOException before anything
 * is returned. Among the items that are free to run, the lowest input index goes first, so the
 * same batch always gives the same order.
 */
namespace FusePlayer.Services;

/// <summary>
/// Ordre déterministe des destinations quand certaines occupent encore le
/// nom visé par une autre source du lot.
/// </summary>
internal static class RenameDependencyOrder
{
    internal static T[] Order<T>(
        IReadOnlyList<T> items,
        Func<T, string> source,
        Func<T, string> destination)
    {
        Dictionary<string, int> sourceOwners = new(
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> destinations = new(
            StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < items.Count; index++)
        {
            // TryAdd ne remplace pas la première source si un chemin apparaît
            // deux fois : le lot doit être rejeté avant toute écriture.
            if (!sourceOwners.TryAdd(
                    Path.GetFullPath(source(items[index])),
                    index)
                || !destinations.Add(
                    Path.GetFullPath(destination(items[index]))))
            {
                throw new IOException(
                    "Sources ou destinations en double dans le lot.");
            }
        }

        List<int>[] dependents = new List<int>[items.Count];
        int[] remaining = new int[items.Count];
        SortedSet<int> ready = new();
        for (int index = 0; index < items.Count; index++)
        {
            string path = Path.GetFullPath(destination(items[index]));
            // An item depends on at most one other item, the owner of the source equal to its
            // destination, so remaining is 0 or 1. Example: item 0 (A→B) and item 1 (B→C) give the
            // order 1, 0, since item 0 waits for item 1. An item renamed onto its own path (owner
            // == index) is ready at once.
            if (sourceOwners.TryGetValue(path, out int owner)
                && owner != index)
            {
                remaining[index]++;
                (dependents[owner] ??= []).Add(index);
            }
            else
            {
                ready.Add(index);
            }
        }

        List<T> ordered = new(items.Count);
        while (ready.Count > 0)
        {
            // Taking Min keeps items that are ready at the same time in input order.
            int index = ready.Min;
            ready.Remove(index);
            ordered.Add(items[index]);
            if (dependents[index] is not null)
            {
                foreach (int dependent in dependents[index])
                {
                    if (--remaining[dependent] == 0)
                    {
                        ready.Add(dependent);
                    }
                }
            }
        }

        // Items left out were waiting on each other, as with A→B and B→A, so none of them ever
        // became ready.
        if (ordered.Count != items.Count)
        {
            throw new IOException(
                "Échange circulaire de noms : séparez ce cycle " +
                "en plusieurs renommages.");
        }
        return ordered.ToArray();
    }
}
