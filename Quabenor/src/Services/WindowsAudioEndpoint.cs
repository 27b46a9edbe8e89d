/*
 * Immutable record of an audio endpoint's id, state, session counts and error text.
 */
namespace FusePlayer.Services;

internal sealed record WindowsAudioEndpoint(string Id, uint State, int Sessions, int ActiveSessions, bool SessionsChecked, string Error);
