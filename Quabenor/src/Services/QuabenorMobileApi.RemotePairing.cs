using System.Security.Cryptography;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    /// <summary>
    /// Approves a one-time pairing that a phone outside the local network redeems through the
    /// relay. The 30 digits shown to the user derive the relay lookup and the authorization the
    /// phone sends to /pair-remote; the sealed capsule tells the phone how to reach this PC. The
    /// invitation counts only once the relay holds the capsule; otherwise it is withdrawn.
    /// </summary>
    internal static async Task<(LocalAccounts.PairingInvitation Invitation, string DisplayCode)> ApproveRemotePairingAsync(string scope)
    {
        var lan = Volatile.Read(ref _lan) ?? throw new InvalidOperationException("Le réseau local n’est pas prêt.");
        var relay = Volatile.Read(ref _relay) ?? throw new InvalidOperationException("Le relais n’est pas configuré.");
        var digits = QuabenorRemotePairingCode.NewDigits();
        var lookup = QuabenorRemotePairingCode.Derive(digits, "lookup");
        var authorization = QuabenorRemotePairingCode.Derive(digits, "authorization");
        LocalAccounts.PairingInvitation invitation;
        try
        {
            invitation = LocalAccounts.ApproveDeviceLocally(scope, lan.Addresses.ToArray(), authorization);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(authorization);
        }
        try
        {
            var capsule = QuabenorRemotePairingCode.Seal(digits, lookup, Environment.MachineName, lan.Fingerprint, relay.Descriptor);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            if (!await relay.PublishInvitationAsync(lookup, capsule, timeout.Token).ConfigureAwait(false)
                || !await QuabenorRemotePairingCode.DirectoryHasAsync(lookup, capsule, timeout.Token).ConfigureAwait(false))
                throw new InvalidOperationException("L’invitation n’a pas pu être publiée sur le relais.");
        }
        catch
        {
            LocalAccounts.CancelDeviceInvitation(invitation.Code);
            throw;
        }
        // Groups of five, e.g. "12345 67890 12345 67890 12345 67890".
        return (invitation, string.Join(' ', Enumerable.Range(0, digits.Length / 5).Select(group => digits.Substring(group * 5, 5))));
    }
}
