using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FusePlayer.Services;

/// <summary>
/// Measures how far a subtitle track sits from the speech in an audio track. Speech is taken
/// from the audio's short-term energy (10 ms frames), cues from the subtitle's timings; the
/// lag that makes the most cue time fall on speech is the offset (speech minus cue, in ms).
/// The offset is measured on each half of the file, so a rate difference shows as a drift: the
/// offset at time t is OffsetMilliseconds + Drift × t.
/// </summary>
internal static partial class SubtitleAutoAlignment
{
    internal sealed record SubtitleCue(long Start, long End, string Text);
    internal sealed record Measurement(double OffsetMilliseconds, double Drift, IReadOnlyList<SubtitleCue> Cues);

    private const int FrameMs = 10, SampleRate = 8000, FrameSamples = SampleRate * FrameMs / 1000;
    private const int CoarseStep = 10; // frames of 100 ms for the wide search
    private const long SearchMs = 20000;
    /// <summary>Below this share of cue time falling on speech, nothing matches.</summary>
    private const double MinimumMatch = 0.45;
    /// <summary>A remaining offset within this many ms counts as already aligned.</summary>
    private const double AlignedToleranceMs = 40;

    internal static async Task<AudioAlignmentEstimate?> EstimateAudioAsync(SubtitleAlignmentInput input, long currentRelativeOffset, CancellationToken token) =>
        Judge(await MeasureAsync(input, token).ConfigureAwait(false), input, currentRelativeOffset);

    /// <summary>
    /// The estimate for the current subtitle-minus-audio offset: already aligned when the offset
    /// at the middle of the file is within the tolerance of it.
    /// </summary>
    internal static AudioAlignmentEstimate? Judge(Measurement? measurement, SubtitleAlignmentInput input, long currentRelativeOffset)
    {
        if (measurement is null) return null;
        double middle = measurement.OffsetMilliseconds + measurement.Drift * input.Duration / 2;
        return new AudioAlignmentEstimate(measurement.OffsetMilliseconds, measurement.Drift,
            Math.Abs(middle - currentRelativeOffset) <= AlignedToleranceMs);
    }

    internal static async Task<Measurement?> MeasureAsync(SubtitleAlignmentInput input, CancellationToken token)
    {
        var cues = ParseSrt(await ReadSubtitleAsync(input, token).ConfigureAwait(false));
        if (cues.Count < 10) return null;
        var speech = await ReadSpeechAsync(input, token).ConfigureAwait(false);
        if (speech.Length == 0) return null;
        long split = cues[cues.Count / 2].Start;
        var first = BestLag(cues.Where(cue => cue.Start < split).ToArray(), speech, token);
        var second = BestLag(cues.Where(cue => cue.Start >= split).ToArray(), speech, token);
        if (first is null || second is null) return null;
        double firstMiddle = Middle(cues.Where(cue => cue.Start < split)), secondMiddle = Middle(cues.Where(cue => cue.Start >= split));
        double drift = secondMiddle > firstMiddle ? (second.Value - first.Value) / (secondMiddle - firstMiddle) : 0;
        return new Measurement(first.Value - drift * firstMiddle, drift, cues);
    }

    private static double Middle(IEnumerable<SubtitleCue> cues) => cues.Average(cue => (cue.Start + cue.End) / 2d);

    /// <summary>
    /// Searches ±20 s in 100 ms steps, then refines ±100 ms around the best step in 10 ms
    /// frames. Null when the best lag puts too little cue time on speech.
    /// </summary>
    private static long? BestLag(SubtitleCue[] cues, bool[] speech, CancellationToken token)
    {
        if (cues.Length == 0) return null;
        long total = cues.Sum(cue => Math.Max(0, (cue.End - cue.Start) / FrameMs));
        if (total == 0) return null;
        int range = (int)(SearchMs / FrameMs);
        (int lag, long score) best = (0, -1);
        for (int lag = -range; lag <= range; lag += CoarseStep)
        {
            token.ThrowIfCancellationRequested();
            long score = Score(cues, speech, lag, CoarseStep);
            if (score > best.score) best = (lag, score);
        }
        int center = best.lag;
        best = (center, -1);
        for (int lag = center - CoarseStep; lag <= center + CoarseStep; lag++)
        {
            long score = Score(cues, speech, lag, 1);
            if (score > best.score) best = (lag, score);
        }
        return best.score >= total * MinimumMatch ? best.lag * (long)FrameMs : null;
    }

    /// <summary>Cue frames (every stride-th) that land on speech when shifted by lag frames, scaled back by stride.</summary>
    private static long Score(SubtitleCue[] cues, bool[] speech, int lag, int stride)
    {
        long score = 0;
        foreach (var cue in cues)
        {
            for (long frame = cue.Start / FrameMs; frame < cue.End / FrameMs; frame += stride)
            {
                long at = frame + lag;
                if (at >= 0 && at < speech.Length && speech[at]) score += stride;
            }
        }
        return score;
    }

    /// <summary>
    /// The subtitle as SRT text, converted by FFmpeg from the external file or from the embedded
    /// subtitle stream.
    /// </summary>
    private static async Task<string> ReadSubtitleAsync(SubtitleAlignmentInput input, CancellationToken token)
    {
        string[] arguments = string.IsNullOrEmpty(input.ExternalSubtitle)
            ? ["-i", input.MediaPath, "-map", $"0:s:{input.SubtitleStream}", "-f", "srt", "pipe:1"]
            : ["-i", input.ExternalSubtitle, "-map", "0:s:0", "-f", "srt", "pipe:1"];
        using var process = StartFfmpeg(arguments);
        try
        {
            var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            using var reader = new StreamReader(process.StandardOutput.BaseStream, Encoding.UTF8);
            string text = await reader.ReadToEndAsync(token).ConfigureAwait(false);
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            if (process.ExitCode != 0) throw new InvalidDataException("Subtitle cannot be read.");
            return text;
        }
        finally { Stop(process); }
    }

    /// <summary>
    /// One flag per 10 ms frame of the audio stream: speech where the frame's energy is above
    /// the level of the quietest third of the file by a clear margin (6 dB).
    /// </summary>
    private static async Task<bool[]> ReadSpeechAsync(SubtitleAlignmentInput input, CancellationToken token)
    {
        using var process = StartFfmpeg(["-i", input.MediaPath, "-map", $"0:a:{input.AudioStream}", "-vn", "-sn", "-dn",
            "-ac", "1", "-ar", $"{SampleRate}", "-f", "s16le", "pipe:1"]);
        try
        {
            var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            var energy = new List<float>();
            var bytes = new byte[FrameSamples * sizeof(short)];
            var stream = process.StandardOutput.BaseStream;
            while (await stream.ReadAtLeastAsync(bytes, bytes.Length, false, token).ConfigureAwait(false) == bytes.Length)
            {
                double sum = 0;
                for (int index = 0; index < FrameSamples; index++)
                {
                    double sample = BitConverter.ToInt16(bytes, index * 2);
                    sum += sample * sample;
                }
                energy.Add((float)(sum / FrameSamples));
            }
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            if (process.ExitCode != 0) throw new InvalidDataException("Audio cannot be decoded.");
            if (energy.Count == 0) return [];
            var sorted = energy.ToArray();
            Array.Sort(sorted);
            double threshold = Math.Max(1, sorted[sorted.Length / 3]) * 4;
            return [.. energy.Select(value => value > threshold)];
        }
        finally { Stop(process); }
    }

    private static Process StartFfmpeg(string[] arguments)
    {
        var ffmpeg = QuabenorMobileApi.FindPhoneVideoFfmpeg(true) ?? throw new FileNotFoundException("FFmpeg");
        var startInfo = WindowsMediaRuntime.CreateFfmpegStartInfo(ffmpeg);
        foreach (var argument in new[] { "-nostdin", "-hide_banner", "-loglevel", "error", "-threads", "1" }.Concat(arguments))
            startInfo.ArgumentList.Add(argument);
        var process = Process.Start(startInfo) ?? throw new IOException("Cannot start FFmpeg.");
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
        return process;
    }

    private static void Stop(Process process)
    {
        if (process.HasExited) return;
        try { process.Kill(); } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
    }

    [GeneratedRegex(@"(\d+):(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(\d+):(\d{2}):(\d{2})[,.](\d{3})")]
    private static partial Regex TimingPattern();

    /// <summary>SRT cues in start order; blocks without a timing line are skipped.</summary>
    internal static List<SubtitleCue> ParseSrt(string text)
    {
        var cues = new List<SubtitleCue>();
        foreach (var block in Regex.Split(text.Replace("\r\n", "\n"), @"\n\s*\n"))
        {
            var lines = block.Split('\n');
            int timing = Array.FindIndex(lines, line => TimingPattern().IsMatch(line));
            if (timing < 0) continue;
            var match = TimingPattern().Match(lines[timing]);
            long Time(int group) => ((long.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) * 60
                + long.Parse(match.Groups[group + 1].Value, CultureInfo.InvariantCulture)) * 60
                + long.Parse(match.Groups[group + 2].Value, CultureInfo.InvariantCulture)) * 1000
                + long.Parse(match.Groups[group + 3].Value, CultureInfo.InvariantCulture);
            cues.Add(new SubtitleCue(Time(1), Time(5), string.Join("\n", lines.Skip(timing + 1)).Trim()));
        }
        cues.Sort((left, right) => left.Start.CompareTo(right.Start));
        return cues;
    }

    internal static string FormatSrt(IEnumerable<SubtitleCue> cues)
    {
        static string Time(long ms) { ms = Math.Max(0, ms); return $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00},{ms % 1000:000}"; }
        var builder = new StringBuilder();
        int number = 1;
        foreach (var cue in cues)
            builder.Append(number++).Append('\n').Append(Time(cue.Start)).Append(" --> ").Append(Time(cue.End)).Append('\n').Append(cue.Text).Append("\n\n");
        return builder.ToString();
    }
}
