/*
 * Lazily yields candidate cache file paths for one artwork choice, in the order the caller should
 * try them. Paths come from two naming schemes in the images directory: one keyed by a hash of the
 * remote path and one by the remote file name plus a choice prefix. The sequence is rebuilt on
 * each enumeration, so nothing is shared between calls.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using FusePlayer.Models;

namespace FusePlayer.Services;

public sealed partial class TmdbMetadataService
{
    private IEnumerable<string> ArtworkChoiceCachePaths(TmdbArtworkOption option, int id, string type, int? season, string variant, bool finalSize)
    {
        string remotePath = option.RemotePath;
        // Hex SHA-256 of the remote path; season names use its first 16 characters, other names
        // its first 12.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(remotePath)));
        string extension = Path.GetExtension(remotePath);

        string ImagePath(string imageSize)
        {
            return Path.Combine(_repository.ImagesDirectory, season.HasValue ? $"season-{id}-{hash[..16]}-{imageSize}{extension}" : $"{type}-preferred-{hash[..12]}-{id}-{imageSize}{extension}");
        }

        yield return ImagePath(variant);

        // Only sizes larger than the variant remain: a poster at "w342" gives w500, w780, w1280
        // and original. A variant not in the list yields none.
        string[] fallbackSizes = (option.IsBackdrop ? new[] { "w300", "w780", "w1280", "original" } : new[] { "w185", "w342", "w500", "w780", "w1280", "original" }).SkipWhile(i => i != variant).Skip(1).ToArray();

        foreach (string imageSize in fallbackSizes)
        {
            yield return ImagePath(imageSize);
        }

        string prefix = option.IsBackdrop ? "backdrop-choice" : season.HasValue ? "season-poster-choice" : "poster-choice";
        
        string[] outputSizes = finalSize ? new[] { "w1280", "w780" } : new[] { "w780", "w1280" };

        foreach (string imageSize in outputSizes)
        {
            // For final size, w1280 comes first and w780 is tried only when the requested variant
            // is w780.
            if (finalSize && variant != "w780" && imageSize == "w780")
            {
                continue;
            }

            yield return Path.Combine(_repository.ImagesDirectory, $"{prefix}-{Path.GetFileNameWithoutExtension(remotePath)}-{id}-{imageSize}{extension}");

            if (!option.IsBackdrop)
            {
                // Posters also get the hash-named path at each output size.
                yield return Path.Combine(_repository.ImagesDirectory, season.HasValue ? $"season-{id}-{hash[..16]}-{imageSize}{extension}" : $"{type}-preferred-{hash[..12]}-{id}-{imageSize}{extension}");
            }
        }
    }
}
