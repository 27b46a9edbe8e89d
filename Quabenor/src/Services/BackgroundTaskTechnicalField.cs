/*
 * Supplies the labels and help text for the technical fields of a background task, and holds each
 * field's value for binding. Read turns a BackgroundTaskView into ordered (id, value) pairs. Each
 * pair can become a BackgroundTaskTechnicalField, whose constructor resolves its definition once
 * through Describe. Presentation and HelpName localize that definition each time they are read.
 * Update changes the value and raises a notification only when the text actually differs.
 */
using System.ComponentModel;
using System.Collections.Concurrent;

namespace FusePlayer.Services;

/// <summary>
/// Immutable help entry for one field, with a label, a short description and an optional longer
/// technical note.
/// </summary>
internal sealed record BackgroundTaskTechnicalDefinition(
    string Id,
    string Label,
    string Description,
    string TechnicalDescription = "")
{
    /// <summary>
    /// Entries built without a fourth argument keep the default and report false here.
    /// </summary>
    public bool HasTechnicalDescription => TechnicalDescription.Length > 0;
}

/// <summary>
/// Static lookup from field id to help text, plus the projection of a task view into field values.
/// </summary>
internal static class BackgroundTaskTechnicalFieldCatalog
{
    /// <summary>
    /// Keys are compared ordinally, so ids must match exactly, case included. Every id that Read
    /// yields has an entry here, so the fallback in Describe is only reached by ids coming from
    /// elsewhere.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BackgroundTaskTechnicalDefinition> Definitions =
        new Dictionary<string, BackgroundTaskTechnicalDefinition>(StringComparer.Ordinal)
        {
            ["task.id"] = new(
                "task.id",
                "Task ID",
                "Identifiant unique de cette tâche dans Quabenor.",
                "Il permet de retrouver la même opération dans les journaux de diagnostic."),
            ["task.parent"] = new(
                "task.parent",
                "ParentTaskId",
                "Tâche parente à laquelle cette tâche est rattachée.",
                "Le tiret signifie qu'aucune tâche parente n'est renseignée. Les sous-tâches sont regroupées sous leur parent."),
            ["task.internal_name"] = new(
                "task.internal_name",
                "Nom interne",
                "Nom technique utilisé par Quabenor pour identifier le type d'opération.",
                "Il peut différer du nom lisible affiché en haut de la tâche."),
            ["task.request_id"] = new(
                "task.request_id",
                "Request ID",
                "Clé de la demande de travail associée à cette tâche.",
                "Lorsqu'elle est renseignée, cette clé sert notamment à reconnaître et regrouper des demandes identiques. Ce n'est pas un second Task ID."),
            ["task.worker"] = new(
                "task.worker",
                "Worker",
                "Processus ou fil d'exécution qui prend en charge le travail.",
                "Un fil d'exécution est une unité de travail d'un processus. Ce champ peut rester vide tant que la tâche n'a pas commencé."),
            ["task.role"] = new(
                "task.role",
                "Rôle",
                "Indique si le travail est requis pour l'opération ou s'il s'agit d'une maintenance secondaire.",
                "Required : travail requis. PostSyncMaintenance : optimisation secondaire après synchronisation."),
            ["task.last_activity"] = new(
                "task.last_activity",
                "Dernière activité",
                "Dernier moment où la tâche a signalé une activité à Quabenor.",
                "Une activité ne signifie pas forcément que le nombre d'éléments traités a augmenté. L'heure est affichée dans votre fuseau local."),
            ["task.last_progress"] = new(
                "task.last_progress",
                "Dernière progression",
                "Dernier moment où la tâche a signalé une progression ou un changement d'étape.",
                "Quabenor utilise cette information pour repérer une opération qui semble bloquée. L'heure est affichée dans votre fuseau local."),
            ["task.current_item"] = new(
                "task.current_item",
                "Élément",
                "Élément que la tâche indique être en train de traiter.",
                "Nom de la médiathèque, du média, de la personne ou du système concerné. Une donnée ciblée peut être précisée après le nom. Les identifiants restent dans les détails techniques."),
            ["task.critical"] = new(
                "task.critical",
                "Étape critique",
                "Indique si la tâche se trouve dans une étape protégée qui ne doit pas être interrompue par les commandes habituelles.",
                "Pendant cette étape, Quabenor peut ne pas proposer la pause, l'annulation ou la relance pour protéger la cohérence des données."),
            ["task.force_requested"] = new(
                "task.force_requested",
                "Priorité forcée",
                "Indique qu'un démarrage prioritaire a été demandé pour cette tâche.",
                "Cette demande ne contourne pas les verrous, transactions ou ressources déjà occupées."),
            ["task.wait_reason"] = new("task.wait_reason", "Raison d’attente", "Condition empêchant actuellement la progression."),
            ["task.wait_code"] = new("task.wait_code", "Code d’attente", "Identifiant technique de la condition d’attente."),
            ["task.attempt"] = new("task.attempt", "Tentative", "Numéro de la tentative réseau en cours."),
            ["task.next_attempt"] = new("task.next_attempt", "Prochaine tentative", "Échéance indicative ; le délai utilise une horloge monotone."),
            ["task.error"] = new(
                "task.error",
                "Erreur",
                "Message d'erreur ou d'avertissement remonté par l'opération.",
                "Le texte original est conservé pour aider au diagnostic ; cette aide ne modifie pas l'état de la tâche."),
            ["task.presentation_error"] = new(
                "task.presentation_error",
                "Erreur de présentation",
                "Détail d'un problème rencontré lors de l'affichage d'une sous-tâche.",
                "Il concerne la présentation de la tâche dans cette fenêtre et ne remplace pas le résultat du moteur de travail.")
        };

    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. It records which undocumented ids have
    /// already been traced during this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> MissingDescriptions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Never returns null. Known ids return the shared catalog entry, and any other id gets a newly
    /// built generic entry whose label embeds the id.
    /// </summary>
    internal static BackgroundTaskTechnicalDefinition Describe(string id)
    {
        // Null, empty and whitespace ids all collapse into one key, so they share a single trace
        // and a single fallback label.
        if (string.IsNullOrWhiteSpace(id))
            id = "unknown";
        if (Definitions.TryGetValue(id, out var definition))
            return definition;
        // TryAdd succeeds for only one caller per id, even under concurrency, so each undocumented
        // id is traced at most once however often it is described.
        if (MissingDescriptions.TryAdd(id, 0))
        {
            // Failures in tracing must not break the help display; every exception except
            // OutOfMemoryException is swallowed.
            try { UiPerformanceTrace.Event("TASK_TECHNICAL_HELP_UNDOCUMENTED", "field=" + id); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        return new(
            id,
            "Champ technique (" + id + ")",
            "Information technique interne de Quabenor.",
            "Description non encore documentée.");
    }

    /// <summary>
    /// Lazy iterator that re-reads the view on each enumeration. It always yields the same fifteen
    /// fields in a fixed order, then up to two error fields.
    /// </summary>
    internal static IEnumerable<(string Id, string Value)> Read(BackgroundTaskView view, string presentationError)
    {
        yield return ("task.id", view.Id);
        // A missing parent is shown as a dash, which the parent field's technical note explains to
        // the user.
        yield return ("task.parent", view.ParentTaskId ?? "—");
        yield return ("task.internal_name", view.InternalName);
        yield return ("task.request_id", view.RequestId);
        yield return ("task.worker", view.Worker);
        yield return ("task.role", view.Role);
        // Timestamps are converted from UTC to local time and use the general "G" pattern of the
        // current culture. A null timestamp becomes an empty string rather than being skipped.
        yield return ("task.last_activity", view.LastActivityUtc?.ToLocalTime().ToString("G") ?? "");
        yield return ("task.last_progress", view.LastProgressUtc?.ToLocalTime().ToString("G") ?? "");
        yield return ("task.current_item", view.CurrentItem);
        // Booleans are rendered as fixed French words, not localized.
        yield return ("task.critical", view.IsCritical ? "Oui" : "Non");
        yield return ("task.force_requested", view.ForceStartRequested ? "Oui" : "Non");
        yield return ("task.wait_reason", view.WaitReason);
        yield return ("task.wait_code", view.WaitReasonCode);
        yield return ("task.attempt", view.Attempt.ToString());
        yield return ("task.next_attempt", view.NextAttemptUtc?.ToLocalTime().ToString("G") ?? "");
        // Unlike the other fields, error rows appear only when there is text. A task without an
        // error therefore yields fifteen pairs, and one with both kinds of error yields seventeen.
        if (!string.IsNullOrEmpty(view.Error))
            yield return ("task.error", view.Error);
        if (presentationError.Length > 0)
            yield return ("task.presentation_error", presentationError);
    }
}

/// <summary>
/// Bindable row for one technical field: the id and definition are fixed, and only the value
/// changes.
/// </summary>
internal sealed class BackgroundTaskTechnicalField : INotifyPropertyChanged
{
    private string _value;

    public BackgroundTaskTechnicalField(string id, string value)
    {
        // Resolved once per instance, so an unknown id is traced at most when the first field with
        // that id is created.
        Definition = BackgroundTaskTechnicalFieldCatalog.Describe(id);
        _value = value;
    }

    public BackgroundTaskTechnicalDefinition Definition { get; }
    /// <summary>
    /// Builds a new localized copy on every read, leaving Definition untouched. The id is carried
    /// over unchanged.
    /// </summary>
    public BackgroundTaskTechnicalDefinition Presentation => Definition with
    {
        Label = LocalizationService.Get(Definition.Label),
        Description = LocalizationService.Get(Definition.Description),
        TechnicalDescription = LocalizationService.Get(Definition.TechnicalDescription)
    };
    public string HelpName => LocalizationService.Format("Aide : {0}", LocalizationService.Get(Definition.Label));
    public string Id => Definition.Id;
    public string Value => _value;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The comparison is an ordinal string comparison, so repeated refreshes with the same text
    /// raise no event. Only Value is reported, since the other properties cannot change.
    /// </summary>
    internal void Update(string value)
    {
        if (_value == value)
            return;
        _value = value;
        PropertyChanged?.Invoke(this, new(nameof(Value)));
    }
}
