/*
 * Record tying a media id to its old and new file paths.
 */
using System.Security.Cryptography;
using FusePlayer.Models;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

public sealed record MediaIdentityPathMove(string MediaId, string OldPath, string NewPath);
