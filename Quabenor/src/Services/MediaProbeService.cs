using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace FusePlayer.Services;

/// <summary>
/// What ffprobe reports of a media file: its video, audio and subtitle streams, its chapters and
/// its duration. Problem holds why nothing could be read. Serialized as a version's technical_json,
/// it reads back as MovieVersionTechnicalData.
/// </summary>
internal sealed record MediaTechnicalData(
    int Width,
    int Height,
    string VideoCodec,
    bool Hdr,
    bool DolbyVision,
    IReadOnlyList<string> AudioLanguages,
    IReadOnlyList<string> SubtitleLanguages,
    IReadOnlyList<string> AudioCodecs,
    long DurationMilliseconds,
    IReadOnlyList<string> AudioStreams,
    IReadOnlyList<double> Chapters,
    string? Problem = null)
{
    /// <summary>For example "1920×1080 h264 HDR"; null without a video stream.</summary>
    public string? Video => Width > 0 && Height > 0
        ? $"{Width}×{Height} {VideoCodec}{(DolbyVision ? " Dolby Vision" : Hdr ? " HDR" : "")}".Trim() : null;

    internal static MediaTechnicalData Failed(string problem) => new(0, 0, "", false, false, [], [], [], 0, [], [], problem);
}

internal sealed record MovieVersionTechnicalSnapshot(string VersionId, MediaTechnicalData Technical);

internal static class MediaProbeService
{
    /// <summary>
    /// ffprobe beside the program, else on PATH. Null when there is none.
    /// </summary>
    internal static string? FindProbe()
    {
        var name = OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";
        return new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(directory => Path.Combine(directory.Trim('"'), name))
            .FirstOrDefault(File.Exists);
    }

    internal static MediaTechnicalData Read(string path) =>
        ReadAsync(path, CancellationToken.None).GetAwaiter().GetResult();

    internal static async Task<MediaTechnicalData> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return MediaTechnicalData.Failed("Fichier introuvable.");
        var probe = FindProbe();
        if (probe is null) return MediaTechnicalData.Failed("ffprobe est introuvable.");
        var start = new ProcessStartInfo(probe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters", path })
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start) ?? throw new IOException("ffprobe n’a pas démarré.");
            var errors = process.StandardError.ReadToEndAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(process.StandardOutput.BaseStream, cancellationToken: cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (process.ExitCode != 0) return MediaTechnicalData.Failed((await errors.ConfigureAwait(false)).Trim());
            return Parse(document.RootElement);
        }
        catch (Exception exception) when (exception is IOException or JsonException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return MediaTechnicalData.Failed(exception.Message);
        }
    }

    private static MediaTechnicalData Parse(JsonElement root)
    {
        static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        static string Language(JsonElement stream) =>
            stream.TryGetProperty("tags", out var tags) ? Text(tags, "language") : "";
        var streams = root.TryGetProperty("streams", out var list) ? list.EnumerateArray().ToArray() : [];
        var video = streams.FirstOrDefault(stream => Text(stream, "codec_type") == "video");
        var audio = streams.Where(stream => Text(stream, "codec_type") == "audio").ToArray();
        var transfer = video.ValueKind == JsonValueKind.Object ? Text(video, "color_transfer") : "";
        var dolbyVision = video.ValueKind == JsonValueKind.Object && video.TryGetProperty("side_data_list", out var side)
            && side.EnumerateArray().Any(item => Text(item, "side_data_type").Contains("DOVI", StringComparison.OrdinalIgnoreCase));
        double.TryParse(root.TryGetProperty("format", out var format) ? Text(format, "duration") : "", NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
        var chapters = root.TryGetProperty("chapters", out var chapterList)
            ? chapterList.EnumerateArray().Select(chapter => double.TryParse(Text(chapter, "start_time"), NumberStyles.Float, CultureInfo.InvariantCulture, out var at) ? at : 0).ToArray()
            : [];
        return new MediaTechnicalData(
            video.ValueKind == JsonValueKind.Object && video.TryGetProperty("width", out var width) ? width.GetInt32() : 0,
            video.ValueKind == JsonValueKind.Object && video.TryGetProperty("height", out var height) ? height.GetInt32() : 0,
            video.ValueKind == JsonValueKind.Object ? Text(video, "codec_name") : "",
            transfer is "smpte2084" or "arib-std-b67",
            dolbyVision,
            [.. audio.Select(Language).Where(language => language.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)],
            [.. streams.Where(stream => Text(stream, "codec_type") == "subtitle").Select(Language).Where(language => language.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)],
            [.. audio.Select(stream => Text(stream, "codec_name")).Where(codec => codec.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)],
            (long)(seconds * 1000),
            [.. audio.Select(stream => $"{Text(stream, "codec_name")} {Language(stream)}".Trim())],
            chapters);
    }
}

internal static class MediaTechnicalProbe
{
    /// <summary>Null when the file could not be probed, so that it is probed again later.</summary>
    internal static async Task<MediaTechnicalData?> ProbeMovieVersionAsync(string path, CancellationToken cancellationToken)
    {
        var technical = await MediaProbeService.ReadAsync(path, cancellationToken).ConfigureAwait(false);
        return technical.Problem is null ? technical : null;
    }
}
