using System.Diagnostics;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    /// <summary>
    /// Runs one phone conversion with ffmpeg into the cache as &lt;job id&gt;.mp4. Success publishes
    /// the output (100 %); a failed encode gives status 422, a process that cannot start 500. A
    /// job cancelled or removed meanwhile keeps no output. The single encode slot is always
    /// released.
    /// </summary>
    private static async Task RunMobileVideoConversion(MobileVideoConversion job, string ffmpeg)
    {
        var target = Path.Combine(MobileVideoCache, job.Id + ".mp4");
        var status = 500;
        (string Path, long Length, DateTime Stamp)? output = null;
        try
        {
            using var process = new Process { StartInfo = PhoneVideoStartInfo(ffmpeg, job.Original.original, target) };
            process.Start();
            var progress = ReadPhoneVideoProgress(job, process.StandardOutput);
            var diagnostics = DrainPhoneVideoErrors(process.StandardError);
            try
            {
                await process.WaitForExitAsync(job.Cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            await progress.ConfigureAwait(false);
            var errors = await diagnostics.ConfigureAwait(false);
            if (job.Cancellation.IsCancellationRequested) status = 410;
            else if (process.ExitCode == 0 && GetMobileVideoFile(target) is { } file) output = file;
            else
            {
                status = 422;
                UiPerformanceTrace.Event("MOBILE_VIDEO_CONVERSION_FAILED", $"exit={process.ExitCode} error={errors}");
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            UiPerformanceTrace.Event("MOBILE_VIDEO_CONVERSION_FAILED", "error=" + error.GetType().Name);
        }
        finally
        {
            lock (MobileVideoGate)
            {
                _mobileVideoEncoding = false;
                job.Finished = true;
                job.Touched = DateTime.UtcNow;
                if (output is not null && MobileVideoConversions.TryGetValue(job.Id, out var active)
                    && ReferenceEquals(active, job))
                {
                    job.Output = output;
                    Volatile.Write(ref job.Percent, 100);
                }
                else
                {
                    job.Status = status;
                    DeleteMobileVideoOutput(job.Id);
                }
            }
        }
    }

    /// <summary>Reads stderr to its end so ffmpeg never blocks on it, keeping only the last 2,000 characters.</summary>
    private static async Task<string> DrainPhoneVideoErrors(StreamReader stderr)
    {
        var tail = "";
        for (string? line; (line = await stderr.ReadLineAsync().ConfigureAwait(false)) != null;)
        {
            tail += line + "\n";
            if (tail.Length > 2000) tail = tail[^2000..];
        }
        return tail.Trim();
    }
}
