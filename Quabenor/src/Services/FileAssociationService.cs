using System.Runtime.InteropServices;
using FusePlayer.Models;
using Microsoft.Win32;

namespace FusePlayer.Services;

/// <summary>
/// The file types Quabenor can open and their registration for the current user
/// (HKCU\Software\Classes): one ProgID for video and one for audio, each extension listing them
/// under OpenWithProgids, and the Capabilities/RegisteredApplications entries that make Quabenor a
/// choice in Windows' default apps. Windows keeps the user's own default; nothing here takes it.
/// </summary>
internal static class FileAssociationService
{
    internal sealed record SupportedFileType(string Extension, string Title, bool IsAudio);

    private const string VideoProgId = "Quabenor.Video";
    private const string AudioProgId = "Quabenor.Audio";
    private const string CapabilitiesKey = @"Software\Quabenor\Capabilities";

    internal static IReadOnlyList<SupportedFileType> SupportedFileTypes { get; } =
    [
        new(".mkv", "Matroska", false), new(".mp4", "MPEG-4", false), new(".m4v", "MPEG-4", false),
        new(".avi", "AVI", false), new(".mov", "QuickTime", false), new(".webm", "WebM", false),
        new(".wmv", "Windows Media", false), new(".ts", "MPEG-TS", false), new(".m2ts", "Blu-ray MPEG-TS", false),
        new(".mpg", "MPEG", false), new(".mpeg", "MPEG", false), new(".flv", "Flash Video", false),
        new(".vob", "DVD Video", false), new(".ogm", "Ogg Media", false),
        new(".mp3", "MP3", true), new(".flac", "FLAC", true), new(".wav", "WAV", true), new(".aac", "AAC", true),
        new(".ogg", "Ogg", true), new(".opus", "Opus", true), new(".m4a", "MPEG-4 Audio", true)
    ];

    /// <summary>
    /// Lower-case, dot-prefixed, supported and distinct, in catalogue order; anything else is
    /// dropped.
    /// </summary>
    internal static string[] NormalizeExtensions(IEnumerable<string>? extensions)
    {
        var wanted = (extensions ?? []).Select(Canonical).Where(extension => extension is not null)
            .ToHashSet(StringComparer.Ordinal);
        return SupportedFileTypes.Select(type => type.Extension).Where(wanted.Contains).ToArray();
    }

    /// <summary>
    /// Custom types with a valid extension (a dot then 1 to 15 letters or digits), lower-cased,
    /// first occurrence kept. A blank title becomes the extension in upper
    /// case. The result holds copies.
    /// </summary>
    internal static CustomFileAssociationData[] NormalizeCustomTypes(IEnumerable<CustomFileAssociationData>? types)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<CustomFileAssociationData>();
        foreach (var type in types ?? [])
        {
            if (type is null || Canonical(type.Extension) is not { } extension || !seen.Add(extension))
                continue;
            result.Add(new CustomFileAssociationData
            {
                Extension = extension,
                Title = string.IsNullOrWhiteSpace(type.Title) ? extension[1..].ToUpperInvariant() : type.Title.Trim(),
                IsAudio = type.IsAudio,
                Enabled = type.Enabled
            });
        }
        return result.ToArray();
    }

    /// <summary>
    /// Registers the given extensions and enabled custom types for executable, or with enabled
    /// false removes every registration Quabenor made. Custom extensions no longer listed (from
    /// previousCustomExtensions) are unregistered.
    /// </summary>
    internal static bool TryApply(bool enabled, IReadOnlyList<string> extensions, string executable,
        IReadOnlyList<CustomFileAssociationData>? customTypes, IEnumerable<string>? previousCustomExtensions, out string error)
    {
        error = string.Empty;
        try
        {
            var builtIn = NormalizeExtensions(extensions);
            var custom = NormalizeCustomTypes(customTypes).Where(type => type.Enabled).ToArray();
            var wanted = enabled
                ? builtIn.Select(extension => (Extension: extension, SupportedFileTypes.First(type => type.Extension == extension).IsAudio))
                    .Concat(custom.Select(type => (type.Extension, type.IsAudio)))
                    .DistinctBy(entry => entry.Extension).ToArray()
                : [];
            var stale = SupportedFileTypes.Select(type => type.Extension)
                .Concat((previousCustomExtensions ?? []).Select(Canonical).OfType<string>())
                .Concat(NormalizeCustomTypes(customTypes).Select(type => type.Extension))
                .Where(extension => wanted.All(entry => entry.Extension != extension)).Distinct().ToArray();
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes", true);
            foreach (var extension in stale)
                Unregister(classes, extension);
            if (!enabled)
            {
                classes.DeleteSubKeyTree(VideoProgId, false);
                classes.DeleteSubKeyTree(AudioProgId, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Quabenor\Capabilities", false);
                using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications", true);
                registered.DeleteValue("Quabenor", false);
            }
            else
            {
                RegisterProgId(classes, VideoProgId, "Vidéo Quabenor", executable);
                RegisterProgId(classes, AudioProgId, "Audio Quabenor", executable);
                Registry.CurrentUser.DeleteSubKeyTree(CapabilitiesKey + @"\FileAssociations", false);
                using var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesKey, true);
                capabilities.SetValue("ApplicationName", "Quabenor");
                capabilities.SetValue("ApplicationDescription", "Lecteur multimédia Quabenor");
                using var associations = capabilities.CreateSubKey("FileAssociations", true);
                foreach (var (extension, isAudio) in wanted)
                {
                    var progId = isAudio ? AudioProgId : VideoProgId;
                    using var openWith = classes.CreateSubKey(extension + @"\OpenWithProgids", true);
                    openWith.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
                    associations.SetValue(extension, progId);
                }
                using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications", true);
                registered.SetValue("Quabenor", CapabilitiesKey);
            }
            // SHCNE_ASSOCCHANGED with SHCNF_IDLIST: Explorer reloads the associations.
            SHChangeNotify(0x08000000, 0, 0, 0);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException
            or System.IO.IOException or PlatformNotSupportedException)
        {
            error = exception.Message;
            return false;
        }
    }

    private static void RegisterProgId(RegistryKey classes, string progId, string title, string executable)
    {
        using var key = classes.CreateSubKey(progId, true);
        key.SetValue(string.Empty, title);
        using (var icon = key.CreateSubKey("DefaultIcon", true))
            icon.SetValue(string.Empty, $"\"{executable}\",0");
        using var command = key.CreateSubKey(@"shell\open\command", true);
        command.SetValue(string.Empty, $"\"{executable}\" \"%1\"");
    }

    private static void Unregister(RegistryKey classes, string extension)
    {
        using var openWith = classes.OpenSubKey(extension + @"\OpenWithProgids", true);
        openWith?.DeleteValue(VideoProgId, false);
        openWith?.DeleteValue(AudioProgId, false);
    }

    private static string? Canonical(string? extension)
    {
        var value = extension?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(value))
            return null;
        if (!value.StartsWith('.'))
            value = "." + value;
        return value.Length is >= 2 and <= 16 && value[1..].All(char.IsAsciiLetterOrDigit) ? value : null;
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
