/*
 * Finds a recurring opening section in episode audio and predicts where it sits in later episodes.
 * It uses two fingerprint forms: ffmpeg's chromaprint stream, read by TryReadChromaprintAsync, and
 * 64 ms spectral frames that DecodeAsync computes from 8 kHz PCM. Discover and DiscoverChromaprint
 * slide probes from one episode over two peer episodes, keep a single run where both peers stay
 * aligned at a steady offset, widen its edges, and return the range together with the fingerprint
 * slice. Match and MatchChromaprint slide a stored slice over a new episode's fingerprint of the
 * same form and reject weak, uneven or ambiguous hits.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;

namespace FusePlayer.Services;

internal static partial class SkipperAudio
{
    /// <summary>
    /// Decode rate for the frame fingerprint, passed to ffmpeg as -ar.
    /// </summary>
    private const int SampleRate = 8000;
    /// <summary>
    /// Frames overlap by half: each new frame adds 512 samples.
    /// </summary>
    private const int FrameSamples = 1024, HopSamples = FrameSamples / 2;
    /// <summary>
    /// One frame per hop: 1000 * 512 / 8000 = 64 ms.
    /// </summary>
    private const int FrameMs = 1000 * HopSamples / SampleRate;
    /// <summary>
    /// Frame-count bounds for a frame fingerprint: 192 * 64 ms ≈ 12.3 s to 4687 * 64 ms ≈ 300 s.
    /// </summary>
    internal const int MinimumFrames = 192, MaximumFrames = 4687;
    /// <summary>
    /// 900000 ms = 15 minutes, the latest point where a match may start by default.
    /// </summary>
    internal const long OpeningLimitMs = 900000;
    /// <summary>
    /// Top bit of a frame; Score masks it out of the XOR and ProbeKey never extracts it, so only 31
    /// bits are compared.
    /// </summary>
    private const uint Valid = 1u << 31;
    /// <summary>
    /// 180000 ms, the longest range that discovery accepts.
    /// </summary>
    internal const long MaximumLearnedIntroMs = 180000;
    internal const int LearnedDetectorRevision = 2;
    /// <summary>
    /// Shortest range, in ms, that discovery accepts; it is also CanUseChroma's lower bound.
    /// </summary>
    private const int MinLearnedMs = 26000;
    /// <summary>
    /// Discovery probes are 64 frames wide, start every 47 frames, and edge windows are 16 frames.
    /// </summary>
    private const int ProbeFrames = 64, ProbeStep = 47, EdgeFrames = ProbeFrames / 4;
    /// <summary>
    /// Milliseconds per chromaprint item, about 123.81; ChromaFrame and ChromaTime convert through
    /// it.
    /// </summary>
    private const double ChromaStepMs = 1000d * 1365 / 11025;
    private const int ChromaProbeFrames = 40, ChromaProbeStep = 24, ChromaEdgeFrames = 12;
    /// <summary>
    /// Integer division gives 680 ms and 250 ms, trimmed inward from the start and end of a chroma
    /// range.
    /// </summary>
    private const int ChromaStartMarginMs = 68000 / 100, ChromaEndMarginMs = 25000 / 100;
    /// <summary>
    /// Floors, so a time maps to the item that contains it; for example, 1000 ms gives item 8, and
    /// ChromaTime(8) rounds back to 990 ms.
    /// </summary>
    private static int ChromaFrame(long milliseconds) => (int)Math.Floor(milliseconds / ChromaStepMs);
    private static long ChromaTime(int frame) => (long)Math.Round(frame * ChromaStepMs);
    /// <summary>
    /// Returns null when no ffmpeg is found, on a nonzero exit, or when the output is not a whole,
    /// nonempty run of 4-byte values. It throws when the output outgrows the duration or when the
    /// three-minute limit passes.
    /// </summary>
    internal static async Task<uint[]?> TryReadChromaprintAsync(string path, long duration, CancellationToken cancellation)
    {
        var ffmpeg = QuabenorMobileApi.FindPhoneVideoFfmpeg(false);
        if (ffmpeg is null) return null;
        var startInfo = WindowsMediaRuntime.CreateFfmpegStartInfo(ffmpeg);
        // Reads only the first duration ms of the first audio stream, downmixed to mono at 11025
        // Hz, as raw chromaprint on stdout.
        foreach (var argument in new[] { "-nostdin", "-hide_banner", "-loglevel", "error",
            "-protocol_whitelist", "file,pipe", "-format_whitelist", "mov,matroska,avi,mpegts,mpeg,mpegvideo,asf,flv,ogg,mxf,rm,vc1",
            "-threads", "1", "-i", path, "-t", (duration / 1000d).ToString("0.000", CultureInfo.InvariantCulture),
            "-map", "0:a:0", "-vn", "-sn", "-dn", "-ac", "1", "-ar", "11025", "-f", "chromaprint", "-algorithm", "1",
            "-fp_format", "raw", "pipe:1" }) startInfo.ArgumentList.Add(argument);
        // Linked token: either the caller's cancellation or the three-minute timer stops the read;
        // the catch below tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        var token = timeout.Token;
        using var process = Process.Start(startInfo) ?? throw new IOException("Cannot start FFmpeg.");
        try
        {
            // Lowering the priority is best effort; a process that already exited, or a refused
            // change, is ignored.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
            // Stderr is drained at the same time, so a full error pipe cannot stall ffmpeg while
            // stdout is read.
            var errors = process.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            var source = process.StandardOutput.BaseStream;
            // Allows the expected item count for the duration plus 16 items of slack, at 4 bytes
            // each.
            var byteLimit = (ChromaFrame(duration) + EdgeFrames) * 4;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                if (output.Length + read > byteLimit) throw new InvalidDataException("Chromaprint output exceeds duration.");
                output.Write(buffer, 0, read);
            }
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            await errors.ConfigureAwait(false);
            // Any output that is not a multiple of 4 bytes is treated as a failure rather than
            // truncated.
            if (process.ExitCode != 0 || output.Length < 4 || output.Length % 4 != 0) return null;
            var result = new uint[(int)(output.Length / 4)];
            // GetBuffer may be longer than Length, but the loop only reads result.Length * 4
            // bytes.
            var bytes = output.GetBuffer();
            for (var index = 0; index < result.Length; index++)
                result[index] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index * 4, 4));
            return result;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("Chromaprint analysis timed out."); }
        finally { if (!process.HasExited) { try { process.Kill(); } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { } } }
    }
    /// <summary>
    /// A learned intro is checked by the validator of its own fingerprint form.
    /// </summary>
    internal static bool CanUseLearnedReference(LearnedIntro intro)
        => intro.Chromaprint ? CanUseChroma(intro.Fingerprint) : CanUseReference(intro.Fingerprint);
    /// <summary>
    /// Length must fall between the items for 26 s and for 180 s plus 12 items of slack, and the
    /// fingerprint needs at least 32 distinct values, which rules out near-constant fingerprints.
    /// </summary>
    private static bool CanUseChroma(uint[] audio)
    {
        var minimum = ChromaFrame(MinLearnedMs);
        return audio.Length >= minimum && audio.Length <= ChromaFrame(MaximumLearnedIntroMs) + ChromaEdgeFrames &&
            audio.Distinct().Take(32).Count() == 32;
    }
    /// <summary>
    /// Chromaprint form of Discover; first and second are fingerprints of two other episodes, and
    /// length is the episode length in ms.
    /// </summary>
    internal static LearnedIntro? DiscoverChromaprint(uint[] episode, uint[] first, uint[] second, long openingLimit, long length, CancellationToken cancellation)
    {
        // Probing may run up to 180 s past the opening limit, so a run that starts near the limit
        // can still be completed.
        var limit = Math.Min(episode.Length, ChromaFrame(openingLimit + MaximumLearnedIntroMs));
        // New runs may start until one probe step past the opening-limit item.
        var scanLimit = ChromaFrame(openingLimit) + ChromaProbeStep;
        var candidates = new List<AlignedRun>();
        AlignedRun? run = null;
        // Keeps the current run only if its probed span, from Start to LastAnchor plus one probe,
        // lasts at least 26 s.
        void FinishRun()
        {
            if (run is not null && ChromaTime(run.LastAnchor + ChromaProbeFrames - run.Start) >= MinLearnedMs)
                candidates.Add(run);
            run = null;
        }
        // Probes of 40 items start every 24 items, so neighbouring probes overlap.
        for (var position = 0; position + ChromaProbeFrames <= limit; position += ChromaProbeStep)
        {
            cancellation.ThrowIfCancellationRequested();
            // Once past scanLimit, the scan only goes on while a run is open.
            if (run is null && position > scanLimit) break;
            var span = episode.AsSpan(position, ChromaProbeFrames);
            var firstOffset = FindChroma(span, first, first.Length - span.Length, .88, cancellation);
            // The second peer is searched only when the first matched, because a run needs both.
            var secondOffset = firstOffset < 0 ? -1 : FindChroma(span, second, second.Length - span.Length, .88, cancellation);
            if (firstOffset < 0 || secondOffset < 0)
            {
                // A miss closes the run only once 48 items have passed since its last anchor. With
                // a step of 24, one missed probe (gap 24) is tolerated, and a second miss (gap 48)
                // ends the run.
                if (run is not null && position - run.LastAnchor >= ProbeFrames * 3 / 4) FinishRun();
                continue;
            }
            // A shift of more than 2 items against either peer's stored delta starts a new run.
            if (run is not null && (Math.Abs(firstOffset - position - run.FirstDelta) > 2 || Math.Abs(secondOffset - position - run.SecondDelta) > 2))
                FinishRun();
            if (run is null && position > scanLimit) break;
            run = run is null ? new AlignedRun(position, position, firstOffset - position, secondOffset - position)
                : run with { LastAnchor = position };
        }
        FinishRun();
        // Zero runs, or two or more, give no result, because the opening must be unambiguous.
        if (candidates.Count != 1) return null;
        var selected = candidates[0];
        var start = selected.Start;
        var end = selected.LastAnchor;
        // An edge window of 12 items is supported when both peers match it at the run's delta,
        // within ±1 item, at 0.88 or better.
        bool Supported(int index)
        {
            if (index < 0 || index + ChromaEdgeFrames > limit) return false;
            var span = episode.AsSpan(index, ChromaEdgeFrames);
            return BestChromaEdge(span, first, index + selected.FirstDelta) >= .88 && BestChromaEdge(span, second, index + selected.SecondDelta) >= .88;
        }
        while (start > 0 && Supported(start - 1)) start--;
        // The end grows item by item, but the window must stay inside limit.
        while (end + ChromaEdgeFrames < limit && Supported(end + 1)) { cancellation.ThrowIfCancellationRequested(); end++; }
        var exclusiveEnd = end + ChromaEdgeFrames;
        // An edge that reaches the scan limit or the end of either peer is treated as cut off, not
        // as a true boundary.
        if (exclusiveEnd >= limit || exclusiveEnd + selected.FirstDelta >= first.Length ||
            exclusiveEnd + selected.SecondDelta >= second.Length) return null;
        // The start margin is skipped at item 0, so a range that opens the file keeps time 0.
        var startTime = ChromaTime(start) + (start == 0 ? 0 : ChromaStartMarginMs);
        var endTime = ChromaTime(exclusiveEnd) - ChromaEndMarginMs;
        var learnedLength = endTime - startTime;
        // The episode must keep at least 90 s after the range, and the matched start in each peer
        // must also lie within the opening limit.
        if (startTime > openingLimit || learnedLength is < MinLearnedMs or > MaximumLearnedIntroMs ||
            endTime > length - 1000 * 90 ||
            ChromaTime(start + selected.FirstDelta) + ChromaStartMarginMs > openingLimit ||
            ChromaTime(start + selected.SecondDelta) + ChromaStartMarginMs > openingLimit) return null;
        // The stored fingerprint covers the widened items [start, exclusiveEnd), not the trimmed
        // times.
        var fingerprint = episode.AsSpan(start, exclusiveEnd - start).ToArray();
        return CanUseChroma(fingerprint)
            ? new(new SkipperRange(startTime, endTime), fingerprint, Chromaprint: true) : null;
    }
    /// <summary>
    /// Looks for the stored chromaprint within the opening limit of a new episode's chromaprint and
    /// returns the trimmed range, or null.
    /// </summary>
    internal static SkipperRange? MatchChromaprint(SkipperReference reference, uint[] audio, long length, CancellationToken cancellation, long openingLimit)
    {
        var sample = reference.Audio;
        if (!CanUseChroma(sample)) return null;
        // The last allowed offset is the item at openingLimit, so the match must start by then.
        var offset = FindChroma(sample, audio, ChromaFrame(openingLimit), .88, cancellation);
        if (offset < 0) return null;
        // Each quarter must also score at least 0.82, so a strong total cannot hide one bad
        // section. A 300-item sample is checked as [0,75), [75,150), [150,225) and [225,300).
        for (var index = 0; index < 4; index++)
        {
            var start = sample.Length * index / 4;
            var end = sample.Length * (index + 1) / 4;
            if (ChromaScore(sample.AsSpan(start, end - start), audio, offset + start) < .82) return null;
        }
        var effectiveStart = ChromaTime(offset) + (offset == 0 ? 0 : ChromaStartMarginMs);
        var effectiveEnd = ChromaTime(offset + sample.Length) - ChromaEndMarginMs;
        var predicted = new SkipperRange(effectiveStart, effectiveEnd);
        // Rejects a start past the limit or an end within 90 s of the media end before IsValid is
        // consulted.
        return effectiveStart > openingLimit || effectiveEnd > length - 1000 * 90 || !predicted.IsValid(length) ? null : predicted;
    }
    /// <summary>
    /// Returns the best offset scoring at least threshold, or -1 when nothing qualifies or the
    /// match is ambiguous.
    /// </summary>
    private static int FindChroma(ReadOnlySpan<uint> pattern, uint[] candidate, int last, double threshold, CancellationToken token)
    {
        // Clamping keeps every compared index in bounds; when the candidate is shorter than the
        // pattern, last is negative and the loop never runs.
        last = Math.Min(last, candidate.Length - pattern.Length);
        var hits = new List<(int Offset, double Score)>();
        // Sampling every stride-th item (at least 4, or one thirtieth of the pattern) gives a
        // cheap pre-check before the full score.
        double highest = threshold; var best = -1; var stride = Math.Max(4, pattern.Length / 30);
        for (var offset = 0; offset <= last; offset++)
        {
            if ((offset & 127) == 0) token.ThrowIfCancellationRequested();
            if (ChromaScore(pattern, candidate, offset, stride) < .81) continue;
            var score = ChromaScore(pattern, candidate, offset);
            // Near misses, down to threshold - 0.035, are kept only to detect rivals; `>=` makes a
            // later equal score the best.
            if (score > threshold - .035) hits.Add((offset, score));
            if (score >= highest) { highest = score; best = offset; }
        }
        // A rival more than 8 items from the best and within 0.035 of it makes the result -1. With
        // threshold 0.88 and a best of 0.90, a distant hit of 0.87 rejects the match.
        return best >= 0 && !hits.Any(hit => Math.Abs(hit.Offset - best) > 8 && hit.Score >= highest - .035) ? best : -1;
    }
    /// <summary>
    /// Best score at offset-1, offset or offset+1, skipping offsets that run past other; it returns
    /// 0 when none fits.
    /// </summary>
    private static double BestChromaEdge(ReadOnlySpan<uint> pattern, uint[] other, int offset)
    {
        double score = 0; for (var delta = -1; delta <= 1; delta++)
        {
            var target = offset + delta;
            if (target >= 0 && target + pattern.Length <= other.Length) score = Math.Max(score, ChromaScore(pattern, other, target));
        }
        return score;
    }
    /// <summary>
    /// The caller must keep offset + pattern.Length within other; no bounds are checked here.
    /// </summary>
    private static double ChromaScore(ReadOnlySpan<uint> pattern, uint[] other, int offset, int stride = 1)
    {
        var distance = 0; var count = 0;
        for (var index = 0; index < pattern.Length; index += stride)
        {
            distance += BitOperations.PopCount(pattern[index] ^ other[offset + index]); count++;
        }
        // 1 minus the mean fraction of differing bits over 32 per item: identical items give 1,
        // and unrelated ones give about 0.5.
        return 1 - distance / (32d * count);
    }
    /// <summary>
    /// Decodes duration ms from start as 8 kHz mono 16-bit PCM and turns each 1024-sample window
    /// into one frame value, every 512 samples. Throws if ffmpeg is missing, fails, outruns the
    /// request or times out.
    /// </summary>
    internal static async Task<uint[]> DecodeAsync(string path, long start, long duration, CancellationToken cancellation)
    {
        // The -ss comes before -i, so ffmpeg seeks in the input before decoding.
        var ffmpeg = QuabenorMobileApi.FindPhoneVideoFfmpeg(true) ?? throw new FileNotFoundException("FFmpeg");
        var startInfo = WindowsMediaRuntime.CreateFfmpegStartInfo(ffmpeg);
        foreach (var argument in new[] { "-nostdin", "-hide_banner", "-loglevel", "error",
            "-protocol_whitelist", "file,pipe", "-format_whitelist", "mov,matroska,avi,mpegts,mpeg,mpegvideo,asf,flv,ogg,mxf,rm,vc1", "-ss", Seconds(start),
            "-threads", "1", "-i", path, "-t", Seconds(duration),
            "-map", "0:a:0", "-vn", "-sn", "-dn", "-ac", "1", "-ar", $"{SampleRate}", "-f", "s16le", "pipe:1" })
            startInfo.ArgumentList.Add(argument);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(3));
        var token = timeout.Token;
        using var process = Process.Start(startInfo) ?? throw new IOException("Cannot start FFmpeg.");
        try
        {
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
            var stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
            // The capacity is the expected frame count; checked makes an oversized duration throw
            // instead of wrapping.
            var frames = new List<uint>(checked((int)(duration / FrameMs)));
            var transform = new Spectrum();
            var bytes = new byte[FrameSamples * sizeof(short)];
            var stream = process.StandardOutput.BaseStream;
            // Allows 1 s of frames beyond the requested duration before treating the output as too
            // long.
            var frameLimit = (duration + 1000) / FrameMs;
            int read; Memory<byte> next = bytes;
            // The first read fills all 2048 bytes, and later reads fill only the back half. A
            // short read means end of stream, so a trailing partial window is dropped.
            while ((read = await stream.ReadAtLeastAsync(next, next.Length, false, token).ConfigureAwait(false)) == next.Length)
            {
                if (frames.Count >= frameLimit) throw new InvalidDataException("Audio duration exceeds the request.");
                frames.Add(transform.Read(bytes));
                // Moves the newest 512 samples to the front, so consecutive frames overlap by
                // half.
                bytes.AsSpan(HopSamples * sizeof(short)).CopyTo(bytes);
                next = bytes.AsMemory(HopSamples * sizeof(short));
            }
            await process.WaitForExitAsync(token).ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            if (process.ExitCode != 0) throw new InvalidDataException("Audio cannot be decoded.");
            return [.. frames];
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("The audio scan timed out."); }
        finally { if (!process.HasExited) { try { process.Kill(); } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { } } }
    }
    /// <summary>
    /// Milliseconds as invariant seconds with three decimals, for example 90500 → "90.500".
    /// </summary>
    internal static string Seconds(long milliseconds) => (milliseconds / 1000d).ToString("0.000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Requires 192 to 4687 frames, at least three quarters of them nonzero, and at least 32
    /// distinct nonzero values; Score treats zero frames as missing.
    /// </summary>
    internal static bool CanUseReference(uint[] audio)
    {
        var length = audio.Length;
        return length is >= MinimumFrames and <= MaximumFrames &&
            audio.Count(frame => frame != 0) >= audio.Length * 3 / 4 && audio.Where(frame => frame != 0).Distinct().Take(32).Count() == 32;
    }
    /// <summary>
    /// Slides the stored frame fingerprint over the candidate's first openingLimit ms and returns
    /// the predicted range, or null when the match is weak, uneven, ambiguous or invalid.
    /// </summary>
    internal static SkipperRange? Match(SkipperReference reference, uint[] candidate,
        long mediaLength, CancellationToken token, long openingLimit = OpeningLimitMs)
    {
        var sample = reference.Audio;
        if (!CanUseReference(sample)) return null;
        var referenceLength = reference.Range.End - reference.Range.Start; var best = 0d; var bestOffset = -1;
        // Stops where the sample would overrun the candidate or start past the opening limit.
        var maximum = Math.Min(candidate.Length - sample.Length, (int)(openingLimit / FrameMs));
        var hits = new List<(int Offset, double Score)>();
        for (var offset = 0; offset <= maximum; offset++)
        {
            if ((offset & 63) == 0) token.ThrowIfCancellationRequested();
            // The pre-check samples about 40 frames (stride = length / 40, at least 1).
            if (Score(sample, candidate, offset, Math.Max(1, sample.Length / ChromaProbeFrames)) < .8) continue;
            var score = Score(sample, candidate, offset);
            if (score < .77) continue;
            hits.Add((offset, score));
            if (score > best) { (best, bestOffset) = (score, offset); }
        }
        // The best must reach 0.86. A hit more than 1000 ms away (16 frames or more, since 15 * 64
        // = 960) within 0.045 of the best makes the match ambiguous.
        if (best < .86 || bestOffset < 0 || hits.Any(hit => Math.Abs(hit.Offset - bestOffset) * FrameMs > 1000 && hit.Score >= best - .045)) return null;
        // Each quarter of the sample must score at least 0.76 at the chosen offset.
        for (var index = 0; index < 4; index++)
        {
            var start = sample.Length * index / 4;
            var end = sample.Length * (index + 1) / 4;
            if (Score(sample.AsSpan(start, end - start), candidate, bestOffset + start) < .76) return null;
        }
        var effectiveStart = (long)bestOffset * FrameMs;
        // The end is the start plus the reference's own length, less 6 frames (384 ms). For offset
        // 1500 and a 60000 ms reference, this gives 96000 to 155616 ms.
        var predicted = new SkipperRange(effectiveStart, effectiveStart + referenceLength - FrameMs * 6);
        return predicted.IsValid(mediaLength) ? predicted : null;
    }
    /// <summary>
    /// Frame similarity over 31 bits. Zero pattern frames are left out, and zero candidate frames
    /// count as unseen.
    /// </summary>
    private static double Score(ReadOnlySpan<uint> pattern, uint[] candidate, int offset, int stride = 1)
    {
        int distance = 0, count = 0, visible = 0;
        for (var index = 0; index < pattern.Length; index += stride)
        {
            if (pattern[index] == 0) continue;
            count++;
            var target = candidate[offset + index];
            if (target == 0) continue;
            visible++;
            distance += BitOperations.PopCount((pattern[index] ^ target) & ~Valid);
        }
        // Returns 0 when fewer than 80% of the counted frames are visible. For example, 7 visible
        // out of 10 counted is below 8, so the score is 0.
        return count == 0 || visible < count * .8 ? 0 : 1 - (double)distance / (31 * visible);
    }
    /// <summary>
    /// Frame-fingerprint form of DiscoverChromaprint. Unlike it, one missed probe ends a run, edges
    /// must match at the exact delta, and the start may move back at most 63 frames.
    /// </summary>
    internal static LearnedIntro? Discover(uint[] episode, uint[] first, uint[] second,
        long openingLimit, long episodeLength, CancellationToken cancellation)
    {
        // Precomputed keys let FindProbe skip most peer offsets before scoring them.
        var firstIndex = CreateProbeIndex(first, cancellation);
        var secondIndex = CreateProbeIndex(second, cancellation);
        var runs = new List<AlignedRun>(); AlignedRun? run = null;
        // Equal to the frames of the opening limit plus one probe step (47), the last position
        // where a run may start.
        var lastStart = (int)((openingLimit + ProbeStep * FrameMs) / FrameMs);
        var limit = Math.Min(episode.Length, (int)((openingLimit + MaximumLearnedIntroMs) / FrameMs));
        for (var position = 0; position + ProbeFrames <= limit; position += ProbeStep)
        {
            cancellation.ThrowIfCancellationRequested();
            if (run is null && position > lastStart) break;
            var key = ProbeKey(episode, position);
            var firstOffset = FindProbe(episode, position, key, first, firstIndex, cancellation);
            var secondOffset = firstOffset >= 0 ? FindProbe(episode, position, key, second, secondIndex, cancellation) : -1;
            // Any miss or drift of more than 2 frames against either peer closes the open run.
            if (run is not null && (firstOffset < 0 || secondOffset < 0 ||
                Math.Abs(firstOffset - position - run.FirstDelta) > 2 ||
                Math.Abs(secondOffset - position - run.SecondDelta) > 2))
            {
                // A run is kept when its probed span is at least 26 s, which takes 407 frames,
                // since 406 * 64 = 25984 ms.
                if ((run.LastAnchor + ProbeFrames - run.Start) * FrameMs >= MinLearnedMs) runs.Add(run);
                run = null;
            }
            if (firstOffset < 0 || secondOffset < 0) continue;
            run = run is null ? new(position, position, firstOffset - position, secondOffset - position)
                : run with { LastAnchor = position };
        }
        if (run is not null && (run.LastAnchor + ProbeFrames - run.Start) * FrameMs >= MinLearnedMs) runs.Add(run);
        // Both the filtered set and the raw set must hold exactly one run; any extra run makes the
        // result ambiguous.
        var match = runs.Where(item => (item.LastAnchor - item.Start) * FrameMs <= MaximumLearnedIntroMs && item.Start <= lastStart).ToArray();
        if (match.Length != 1 || runs.Count != 1) return null;
        var selected = match[0];
        var start = selected.Start; var end = selected.LastAnchor + ProbeFrames;
        // A 16-frame window at position is supported when both peers score at least 0.87 at
        // exactly position plus the run's delta, fully in bounds.
        bool Supported(int position)
        {
            var firstOffset = position + selected.FirstDelta; var secondOffset = position + selected.SecondDelta;
            if (position < 0 || position + EdgeFrames > episode.Length || firstOffset < 0 || firstOffset + EdgeFrames > first.Length ||
                secondOffset < 0 || secondOffset + EdgeFrames > second.Length) return false;
            var span = episode.AsSpan(position, EdgeFrames);
            return Score(span, first, firstOffset) >= .87 && Score(span, second, secondOffset) >= .87;
        }
        while (start > 0 && Supported(start - 1) && selected.Start - start < ProbeFrames - 1) start--;
        // The end starts just past the last probe and grows while supported, up to 180 s from
        // start.
        while (Supported(end) && (end - start) * FrameMs < MaximumLearnedIntroMs) { cancellation.ThrowIfCancellationRequested(); end++; }
        // Still supported at end means growth stopped at the length cap, not at a real boundary,
        // so the result is rejected.
        if (end + EdgeFrames > limit || end + EdgeFrames + selected.FirstDelta > first.Length ||
            end + EdgeFrames + selected.SecondDelta > second.Length || Supported(end)) return null;
        var startTime = (long)start * FrameMs;
        // The end time is taken 15 frames before end. For end 1000, that is 64000 - 960 = 63040
        // ms.
        var endTime = (long)end * FrameMs - FrameMs * (EdgeFrames - 1);
        if (startTime > openingLimit || endTime - startTime < MinLearnedMs || endTime > episodeLength - 1000 * 90 ||
            (start + selected.FirstDelta) * FrameMs > openingLimit || (start + selected.SecondDelta) * FrameMs > openingLimit) return null;
        // The fingerprint length is (endTime - startTime) / 64 frames, which is end - 15 - start.
        var fingerprint = episode.AsSpan(start, (int)((endTime - startTime) / FrameMs)).ToArray();
        return CanUseReference(fingerprint)
            ? new(new SkipperRange(startTime, endTime), fingerprint) : null;
    }
    /// <summary>
    /// One key per 64-frame window; it is empty when the fingerprint has fewer than 64 frames.
    /// </summary>
    private static ulong[] CreateProbeIndex(uint[] frames, CancellationToken token)
    {
        var result = new ulong[Math.Max(0, frames.Length - ProbeFrames + 1)];
        for (var index = 0; index < result.Length; index++)
        {
            if ((index & 255) == 0) token.ThrowIfCancellationRequested();
            result[index] = ProbeKey(frames, index);
        }
        return result;
    }
    /// <summary>
    /// Packs 16 bits from each of the frames at 0, 16, 32 and 48 into one 64-bit key. Any zero
    /// frame yields key 0, meaning no key.
    /// </summary>
    private static ulong ProbeKey(uint[] frames, int offset)
    {
        ulong key = 0;
        for (var index = 0; index < 4; index++)
        {
            var frame = frames[offset + index * EdgeFrames]; if (frame == 0) return 0;
            // Bits 20–30 go to the low 11 bits, and the frame's low 5 bits go to bits 11–15.
            var high = ((frame >> 20) & 0x7ff) | ((frame & 31) << 11);
            key |= (ulong)high << (index * EdgeFrames);
        }
        return key;
    }
    /// <summary>
    /// Finds the unique peer offset where the probe at anchor scores at least 0.885, or returns -1.
    /// </summary>
    private static int FindProbe(uint[] episode, int anchor, ulong key, uint[] peer, ulong[] keys, CancellationToken token)
    {
        if (key == 0) return -1;
        var pattern = episode.AsSpan(anchor, ProbeFrames); int bestIndex = -1; double best = .885;
        var hits = new List<(int Offset, double Score)>();
        for (var offset = 0; offset < keys.Length; offset++)
        {
            if ((offset & 1023) == 0) token.ThrowIfCancellationRequested();
            // Keys that differ in more than 11 of 64 bits are skipped without scoring.
            if (keys[offset] == 0 || BitOperations.PopCount(key ^ keys[offset]) > 11) continue;
            // The pre-check scores every 8th frame of the 64.
            if (Score(pattern, peer, offset, ProbeFrames / 8) < .86) continue;
            var score = Score(pattern, peer, offset);
            if (score >= .86) hits.Add((offset, score));
            if (score >= best) { best = score; bestIndex = offset; }
        }
        // A rival more than 15 frames away and within 0.025 of the best makes the match ambiguous.
        return hits.Any(hit => Math.Abs(hit.Offset - bestIndex) * FrameMs > 15 * FrameMs && hit.Score >= best - .025) ? -1 : bestIndex;
    }
    /// <summary>
    /// Start and LastAnchor are the first and latest matched probe positions in the episode; each
    /// delta is a peer offset minus the episode position, held within 2 frames across the run.
    /// </summary>
    private sealed record AlignedRun(int Start, int LastAnchor, int FirstDelta, int SecondDelta);
    /// <summary>
    /// Chromaprint selects the fingerprint form, and with it the validator and matcher that apply.
    /// </summary>
    internal sealed record LearnedIntro(SkipperRange Range, uint[] Fingerprint, bool Chromaprint = false);
    private sealed partial class Spectrum
    {
        /// <summary>
        /// Twelve edges bound eleven adjacent bands.
        /// </summary>
        private static readonly int[] BandEdges =
        [
            9, 14, 20, 28,
            40, 56, 79, 112,
            158, 224, 317, 416
        ];
        /// <summary>
        /// _previous has one slot per band. These buffers make a Spectrum stateful, and DecodeAsync
        /// creates a new one per call.
        /// </summary>
        private readonly double[] _real = new double[FrameSamples], _imag = new double[FrameSamples], _previous = new double[BandEdges.Length - 1];
        private bool _hasPrevious;
        /// <summary>
        /// Hann window over 1024 samples: .5 - .5 cos(2πi/1023).
        /// </summary>
        private static readonly double[] Window = [.. Enumerable.Range(0, FrameSamples).Select(i => .5 - .5 * Math.Cos(Math.PI * 2 * i / (FrameSamples - 1)))];
        /// <summary>
        /// Twiddle factors e^(-2πik/1024) for k in 0..511; Sin below holds the matching imaginary
        /// parts.
        /// </summary>
        private static readonly double[] Cos = [.. Enumerable.Range(0, FrameSamples / 2).Select(i => Math.Cos(-Math.PI * 2 * i / (1 << 10)))];
        private static readonly double[] Sin = [.. Enumerable.Range(0, FrameSamples / 2).Select(i => Math.Sin(-Math.PI * 2 * i / (1 << 10)))];
        /// <summary>
        /// Bit-reversed index of each of the 1024 positions, the input order a radix-2 FFT works
        /// in.
        /// </summary>
        private static readonly int[] Reversed = [.. Enumerable.Range(0, FrameSamples).Select(Reverse)];
        /// <summary>
        /// Reverses the low 10 bits, since the shift halves from 1024 to 2: Reverse(1) = 512 and
        /// Reverse(3) = 768.
        /// </summary>
        private static int Reverse(int value) { var result = 0; for (var shift = FrameSamples; shift > 1; shift >>= 1, value >>= 1) result = (result << 1) | (value & 1); return result; }
    }
}
