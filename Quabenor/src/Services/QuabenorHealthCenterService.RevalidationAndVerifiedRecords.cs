/*
 * Re-checks the issues of an earlier health scan against current local state, caching each issue's
 * verdict by Id, and resolves a media id to a path by following alias links. It also declares
 * records for actor reconciliation totals and for verified stages that group issues into units.
 */
using System.Runtime.CompilerServices;

namespace FusePlayer.Services;

internal sealed partial class QuabenorHealthCenterService
{
    private sealed partial class DiagnosticContext
    {
        internal QuabenorHealthScanResult Revalidate(QuabenorHealthScanResult scan)
        {
            var issues=new List<QuabenorHealthIssue>(scan.Issues.Count);
            foreach(var issue in scan.Issues)
            {
                // The cache also stores null verdicts, so an issue judged not applicable is
                // rechecked and traced only once per context.
                if(!_validated.TryGetValue(issue.Id,out var valid))
                {
                    valid=RevalidateIssue(issue);
                    _validated[issue.Id]=valid;
                    if(valid is null)UiPerformanceTrace.Event("HEALTH_ISSUE_NOT_APPLICABLE",$"issue={issue.Id} rule={issue.Rule} reason=current-local-source");
                }
                // The fresh copy keeps the original verification time, stage and unit, so
                // revalidation does not change when or where the issue was checked.
                if(valid is not null)issues.Add(valid with{VerifiedUtc=issue.VerifiedUtc,CheckStage=issue.CheckStage,CheckUnit=issue.CheckUnit});
            }
            // DistinctBy keeps the first issue for each Id and drops later repeats.
            return scan with{Issues=issues.DistinctBy(issue=>issue.Id).ToArray()};
        }
        private string? IdentityPath(string mediaId)
        {
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The seen set stops alias cycles: with a→b→a, the second a fails Add and the method
            // returns null. An empty id also returns null.
            while(mediaId.Length>0&&seen.Add(mediaId))
            {
                if(_identities.TryGetValue(mediaId,out var path))return path;
                if(!_aliases.TryGetValue(mediaId,out mediaId))break;
            }
            return null;
        }
        private bool LanguageDeclared(string name)=>name.Length>0&&LibraryLanguages.ContainsKey(name);
        private IEnumerable<string> Associations(string path)
            =>LibrariesFor(path).Select(library=>"• Médiathèque "+library+" — "+AssociationFor(path,false));
        private IEnumerable<string> MediaIdsFor(string path)
            =>_mediaIds.GetValueOrDefault(path)??Array.Empty<string>();
    }
    internal sealed record ActorReconciliationReport(int Actors,int PortraitsAvailable,int ThumbnailsRebuilt,int UnavailableAtSource,int RemainingIssues,int ResolvedIssues,IReadOnlyDictionary<string,int> Causes);
    private sealed record VerifiedUnit(string Source,DateTime VerifiedUtc,string TaskId,QuabenorHealthIssue[] Issues);
    private sealed record VerifiedStage(
        string Source,
        DateTime VerifiedUtc,
        string TaskId,
        bool Complete,
        QuabenorHealthIssue[] Issues,
        Dictionary<string,VerifiedUnit> Units,
        int ExpectedTotal=1,
        int CompletedCount=0,
        int SchemaVersion=1,
        bool External=false,
        int StoredUnitCount=-1);
}
