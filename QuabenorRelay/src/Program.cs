using Quabenor.Relay;
using Quabenor.Services;

namespace Quabenor;

/// <summary>
/// QuabenorRelay.exe has two modes. With one argument, the path of cloudflared.exe, it is the
/// supervisor that keeps a relay child and a gateway alive. With no argument and
/// QUABENOR_RELAY_HOSTS set, it is that relay child: the relay server on 127.0.0.1:47732.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 1)
        {
            await RelaySupervisor.RunAsync(args[0]);
            return 0;
        }
        string? hosts = Environment.GetEnvironmentVariable("QUABENOR_RELAY_HOSTS");
        if (args.Length == 0 && !string.IsNullOrWhiteSpace(hosts))
        {
            return await RelayServer.RunAsync(hosts);
        }
        Console.Error.WriteLine(
            "Usage : QuabenorRelay <chemin de cloudflared.exe>, ou sans argument avec QUABENOR_RELAY_HOSTS défini.");
        return 2;
    }
}
