/*
 * Pairs a scope with rows grouped by string key, each row mapping strings to JSON values.
 */
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed record CatalogueFileSnapshot(
    CatalogueFileScope Scope,
    Dictionary<string, Dictionary<string, JsonElement>[]> Tables);
