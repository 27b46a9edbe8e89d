using Microsoft.AspNetCore.Http;

namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    /// <summary>
    /// The phone's resume decision in two steps. Without a command, the PC's resume point is read
    /// and kept as a plan for ten minutes under a token. With the token and a mode ("resume" or
    /// "start"), the plan is played once, from its point or from the beginning, provided the
    /// point has not changed since; repeating the same mode returns the same answer. resultOnly
    /// reads a plan back without acting.
    /// </summary>
    private static async Task<IResult> MobileResumeAsync(HttpContext context, string libraryId, Guid mediaId,
        bool exact, MobileLaunchCommand? command, bool resultOnly)
    {
        var bearer = MobileBearer(context);
        if (bearer is null) return Results.Unauthorized();
        if (!IsLibraryId(libraryId)) return Results.BadRequest();
        if (command is not null && (!Guid.TryParseExact(command.Token, "N", out _)
            || !resultOnly && command.Mode is not ("resume" or "start")))
            return Results.BadRequest();
        var media = mediaId.ToString("N");
        var session = MobileVideoSession(bearer);
        // ResumePlans is a plain Dictionary: this single slot serializes every access to it.
        if (!await ResumeSlots.WaitAsync(TimeSpan.FromSeconds(1), context.RequestAborted).ConfigureAwait(false))
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        try
        {
            foreach (var key in ResumePlans.Where(pair => pair.Value.Expires <= DateTime.UtcNow)
                         .Select(pair => pair.Key).ToArray())
                ResumePlans.Remove(key);
            if (command is null)
            {
                var path = LocalAccounts.ResolveMobileLaunch(bearer, libraryId, media);
                if (path is null) return Results.NotFound();
                var preview = await OnMainWindow(context, main =>
                    main.ResolveMobileMediaLaunch(libraryId, path, exact) is { } launch
                        ? main.CaptureMobileResume(launch) : null).ConfigureAwait(false);
                if (preview is null || !LocalAccounts.IsMobileLaunchTargetShared(bearer, libraryId, preview.Launch.Path))
                    return Results.NotFound();
                // At most 8 plans per session and 64 in all; the oldest go first.
                foreach (var key in ResumePlans.Where(pair => pair.Value.Session == session)
                             .OrderByDescending(pair => pair.Value.Expires).Skip(7).Select(pair => pair.Key).ToArray())
                    ResumePlans.Remove(key);
                if (ResumePlans.Count >= 64)
                    ResumePlans.Remove(ResumePlans.MinBy(pair => pair.Value.Expires).Key);
                var created = new ResumePlan(session, libraryId, media, exact, preview);
                ResumePlans.Add(created.Token, created);
                return Results.Ok(ResumeReply(created));
            }
            // Another session's token, or one used under another item, is answered as gone.
            if (!ResumePlans.TryGetValue(command.Token!, out var plan) || plan.Session != session
                || plan.Library != libraryId || plan.Media != media || !resultOnly && plan.Exact != exact)
                return Results.StatusCode(StatusCodes.Status410Gone);
            if (resultOnly) return Results.Ok(ResumeReply(plan));
            if (plan.Accepted)
                return plan.Mode == command.Mode ? Results.Ok(ResumeReply(plan)) : Results.Conflict();
            if (!LocalAccounts.IsMobileLaunchTargetShared(bearer, libraryId, plan.Preview.Launch.Path))
                return Results.NotFound();
            var resume = command.Mode == "resume" && plan.Preview.CanResume;
            var result = await OnMainWindow(context, main =>
            {
                // A point that moved since the preview is not played: the phone asks again.
                if (main.CaptureMobileResume(plan.Preview.Launch).Revision != plan.Preview.Revision) return "changed";
                return main.LaunchMobileMedia(libraryId, plan.Preview.Launch, resume ? plan.Preview.Position : 0);
            }).ConfigureAwait(false);
            switch (result)
            {
                case "accepted":
                    plan.Accepted = true;
                    plan.Mode = command.Mode!;
                    return Results.Ok(ResumeReply(plan));
                case "missing": return Results.NotFound();
                case "busy" or "changed": return Results.Conflict();
                default: return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
        }
        finally { ResumeSlots.Release(); }
    }
}
