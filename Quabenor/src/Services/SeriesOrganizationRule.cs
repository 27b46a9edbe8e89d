/*
 * Pairs a season number with a name for organizing series.
 */
using System.Text.Json.Serialization;

namespace FusePlayer.Services;

internal sealed record SeriesOrganizationRule(int Season, string Name);
