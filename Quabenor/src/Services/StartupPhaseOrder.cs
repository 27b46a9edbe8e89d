namespace FusePlayer.Services;

/// <summary>
/// Orders a set of startup phases by the dependency lists of StartupPhaseCatalog: a phase comes
/// after every phase it depends on, and among phases that are ready at the same time the catalog
/// order is kept. A phase whose dependency is neither in the set nor already completed is refused,
/// as is a dependency cycle.
/// </summary>
internal static class StartupPhaseOrder
{
    internal static string[] Order(IEnumerable<string> ids, IEnumerable<string>? completed = null)
    {
        var pending = ids.Distinct().Select(StartupPhaseCatalog.Get).ToList();
        var done = new HashSet<string>(completed ?? []);
        var wanted = pending.Select(phase => phase.Id).ToHashSet();
        foreach (var phase in pending)
        {
            var missing = phase.Dependencies.Where(dependency => !wanted.Contains(dependency) && !done.Contains(dependency)).ToArray();
            if (missing.Length > 0)
                throw new InvalidOperationException($"{phase.Id} : dépendances absentes du démarrage : {string.Join(", ", missing)}");
        }
        var order = new List<string>();
        var catalogIndex = StartupPhaseCatalog.All.Select((phase, index) => (phase.Id, index)).ToDictionary(item => item.Id, item => item.index);
        pending.Sort((left, right) => catalogIndex[left.Id].CompareTo(catalogIndex[right.Id]));
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(phase => phase.Dependencies.All(done.Contains))
                ?? throw new InvalidOperationException("Dépendances circulaires : " + string.Join(", ", pending.Select(phase => phase.Id)));
            pending.Remove(next);
            done.Add(next.Id);
            order.Add(next.Id);
        }
        return [.. order];
    }
}
