/*
 * Carries one person identifier with a read-only list of file paths.
 */
using System.Text.Json;
using System.Net.Http.Headers;

namespace FusePlayer.Services;

public sealed record ActorArtworkDuplicate(string PersonId, IReadOnlyList<string> Paths);
