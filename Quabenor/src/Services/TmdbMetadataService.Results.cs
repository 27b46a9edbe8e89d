namespace FusePlayer.Services;

/// <summary>Whether a person's details and portrait were all cached by a synchronization.</summary>
public sealed record TmdbPersonCacheResult(bool Complete, bool DetailsCached, bool PortraitCached);

/// <summary>The outcome of checking and saving a TMDB token, with the message shown to the user.</summary>
public sealed record TmdbCredentialValidationResult(bool Success, int AccountCount, string Message);
