using System.Security.Cryptography;

namespace Quabenor.Relay;

internal sealed record RelayInvitation(byte[] Lookup, byte[] Capsule, long Expires);

internal sealed record RelayJob(byte[] Envelope)
{
    internal string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Continuations run asynchronously, so completing a reply never runs the waiting code on the
    /// completing thread.
    /// </summary>
    internal TaskCompletionSource<byte[]> Reply { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
