/*
 * One paired phone's id, name, UTC expiry and revoked flag.
 */
namespace FusePlayer.Services;

internal sealed record PairedPhone(string Id, string Name, DateTime ExpiresUtc, bool Revoked);
