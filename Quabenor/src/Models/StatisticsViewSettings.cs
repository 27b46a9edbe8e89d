using System.Text.Json;
using System.Text.Json.Serialization;

namespace FusePlayer.Models;

/// <summary>
/// How the statistics view is shown. The stored values are kept as saved, so a copy carries them
/// back to the session unchanged.
/// </summary>
public sealed class StatisticsViewSettings
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Values { get; set; }

    public StatisticsViewSettings ValidatedCopy() => new()
    {
        Values = Values is null ? null : new Dictionary<string, JsonElement>(Values)
    };
}
