/*
 * A read-only snapshot of one background task, with nested child snapshots, from which a user
 * interface reads display values: French state labels, progress text, percentages, durations and a
 * technical-details block. The category flags come from BackgroundTaskStates.Category applied to
 * the State string, while StateLabel, ShowProgress and IsIndeterminate compare State with literal
 * state names directly. Several derived values read DateTime.UtcNow, so the same instance can
 * return different text on each read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace FusePlayer.Services;

internal sealed record BackgroundTaskView(string Id, string Name, string Kind, string State, string Priority, string? Stage,
    long? Completed, long? Total, DateTime QueuedUtc, DateTime? StartedUtc, DateTime? FinishedUtc, string? Error, string? WaitReason,
    bool CanPause, bool CanCancel, bool CanResume, bool CanRetry, IReadOnlyList<BackgroundTaskView> Children)
{
    public bool CanForceStart { get; init; }
    public bool IsCritical { get; init; }
    public bool ForceStartRequested { get; init; }
    public string WaitReasonCode { get; init; } = "";
    public int Attempt { get; init; }
    public DateTime? NextAttemptUtc { get; init; }
    public DateTime GroupEnteredUtc { get; init; }
    public long GroupArrivalOrder { get; init; }
    public BackgroundTaskCategory Category => BackgroundTaskStates.Category(State);
    public bool IsSuccessful => Category == BackgroundTaskCategory.Completed;
    /// <summary>
    /// Only the Completed and Cancelled categories count as final here.
    /// </summary>
    public bool IsFinal => IsSuccessful || Category == BackgroundTaskCategory.Cancelled;
    public bool IsOperational => Category is BackgroundTaskCategory.Pending or BackgroundTaskCategory.Preparing
        or BackgroundTaskCategory.Running or BackgroundTaskCategory.AttentionRequired;
    public bool IsActiveStep { get; init; }
    public string? ParentTaskId { get; init; }
    /// <summary>
    /// Empty for a root task with no ParentTaskId; otherwise the task's own Id.
    /// </summary>
    public string ChildTaskId => ParentTaskId is null ? string.Empty : Id;
    /// <summary>
    /// Builds a new array on every read.
    /// </summary>
    public IReadOnlyList<string> ChildTaskIds => Children.Select(child => child.Id).ToArray();
    public string InternalName { get; init; } = string.Empty;
    public string RequestId { get; init; } = string.Empty;
    public string Worker { get; init; } = string.Empty;
    public string CurrentItem { get; init; } = string.Empty;
    public BackgroundTaskElement Element { get; init; }
    public string Role { get; init; } = "Required";
    public string Unit { get; init; } = "éléments";
    public DateTime? LastActivityUtc { get; init; }
    public DateTime? LastProgressUtc { get; init; }
    public bool IsStalled { get; init; }
    public int WarningCount { get; init; }

    /// <summary>
    /// A null or negative Total means the volume is unknown, which switches ProgressText to its
    /// fallback text and makes a Running task indeterminate.
    /// </summary>
    public bool HasTotal => Total is >= 0;
    public bool HasChildren => Children.Count > 0;
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public bool HasStage => !string.IsNullOrWhiteSpace(Stage);
    public bool ShowProgress => State is "Running" or "Pending" or "PauseRequested";
    public bool IsIndeterminate => State == "Running" && !HasTotal;
    /// <summary>
    /// A null Completed counts as 0, and a null or zero Total gives 0. For example, 30 of 120 gives
    /// 25. The clamp keeps a Completed above Total at 100.
    /// </summary>
    public double Percentage => Total is > 0 ? Math.Clamp(100.0 * (Completed ?? 0) / Total!.Value, 0, 100) : 0;
    /// <summary>
    /// With a known total, 30 of 120 reads "30 / 120 éléments — 90 restants", and the remaining
    /// count is floored at 0. Without a total, only Running or Pending get text, and Kind values
    /// containing "dedup" or "catalog" (ordinal, case-sensitive) get the volume-calculation
    /// message.
    /// </summary>
    public string ProgressText => Total is >= 0
        ? $"{(Completed ?? 0):N0} / {Total:N0} {Unit} — {Math.Max(0, Total.Value - (Completed ?? 0)):N0} restants"
        : State is "Running" or "Pending" ? Kind.Contains("dedup", StringComparison.Ordinal) || Kind.Contains("catalog", StringComparison.Ordinal) ? "Calcul du volume…" : "Analyse en cours" : string.Empty;

    public string TechnicalDetails =>
        $"Task ID : {Id}\nParentTaskId : {ParentTaskId ?? "—"}\n" +
        $"Nom interne : {InternalName}\nRequest ID : {RequestId}\nWorker : {Worker}\n" +
        $"Rôle : {Role}\nDernière activité : {LastActivityUtc?.ToLocalTime():G}\n" +
        $"Dernière progression : {LastProgressUtc?.ToLocalTime():G}\nÉlément : {CurrentItem}\n" +
        $"Étape critique : {(IsCritical ? "Oui" : "Non")}\nPriorité forcée : {(ForceStartRequested ? "Oui" : "Non")}\n{Error}";

    /// <summary>
    /// Any state not listed falls through and shows the raw State string.
    /// </summary>
    public string StateLabel => State switch
    {
        "Pending" => ForceStartRequested
            ? "Démarrage forcé demandé — " + (string.IsNullOrEmpty(WaitReason) ? "attente d’une ressource disponible" : WaitReason)
            : string.IsNullOrEmpty(WaitReason) ? "En attente" : "En attente — " + WaitReason,
        "Preparing" => "En préparation",
        "Starting" => "Démarrage…",
        "Running" => IsStalled
            ? $"Semble bloquée — aucune progression depuis {Math.Max(1, (int)(DateTime.UtcNow - (LastProgressUtc ?? StartedUtc ?? QueuedUtc)).TotalMinutes)} min"
            : string.IsNullOrEmpty(WaitReason) ? "En cours" : "En cours — " + WaitReason,
        "Paused" => "En pause",
        "PauseRequested" => IsStalled ? "Pause différée — étape sans progression; examiner les détails" : "Mise en pause…",
        "CancelRequested" => IsStalled ? "Annulation différée — opération système sans réponse" : "Annulation en cours…",
        "Completed" => "Terminée",
        "CompletedWithWarnings" => $"Terminée avec {Math.Max(1, WarningCount)} avertissement(s)",
        "Failed" => "Erreur",
        "Interrupted" => "Interrompue",
        "ResumeAvailable" => "Reprise disponible",
        "Cancelled" => "Annulée",
        _ => State
    };

    public string DurationText
    {
        get
        {
            // A task that never started is timed from when it was queued, and an unfinished one up
            // to now.
            var start = StartedUtc ?? QueuedUtc;
            var end = FinishedUtc ?? DateTime.UtcNow;
            var span = end - start;
            // For example, 125 s gives "2 min 05 s" and 42.6 s gives "43 s". A negative span shows
            // "0 s".
            return span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} min {span.Seconds:D2} s" : $"{Math.Max(0.0, span.TotalSeconds):0} s";
        }
    }
}
