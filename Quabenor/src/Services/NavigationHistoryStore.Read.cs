using System.IO;
using System.Text.Json;

namespace FusePlayer.Services;

internal sealed partial class NavigationHistoryStore
{
    /// <summary>
    /// Null when the file is missing or cannot be used. A file that exists but does not parse as a
    /// version 2 document is kept aside through PreserveInvalidInput before null is returned.
    /// </summary>
    private NavigationHistoryStore.Document? Read(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var document = JsonSerializer.Deserialize<NavigationHistoryStore.Document>(stream);
            if (document is null || document.Version != FormatVersion || document.Entries is null)
                throw new InvalidDataException($"Unsupported navigation history document: {path}");
            return document;
        }
        catch (Exception error) when (error is JsonException or IOException or InvalidDataException
            or UnauthorizedAccessException or NotSupportedException)
        {
            UiPerformanceTrace.Event("NAV_RECENT_READ_FAILED", $"path={path} error={error.Message}");
            PreserveInvalidInput(path, error);
            return null;
        }
    }
}
