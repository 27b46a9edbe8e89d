/*
 * Declares two immutable snapshot records keyed by media id and path, one for playback progress
 * and watched status, one for a single boolean user-state field.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;

namespace FusePlayer.Services;

/// <summary>
/// Position and duration are whole milliseconds held as long values.
/// </summary>
internal sealed record QuabenorWatchSnapshot(
    string MediaId,
    string Path,
    bool HasProgress,
    long PositionMilliseconds,
    long DurationMilliseconds,
    bool IsWatched);

/// <summary>
/// Field names which flag Value holds, so each snapshot carries one flag.
/// </summary>
internal sealed record QuabenorUserStateSnapshot(
    string MediaId,
    string Path,
    MediaUserStateField Field,
    bool Value);
