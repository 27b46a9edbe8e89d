/*
 * Declares the fixed startup plan as a table of phase definitions keyed by string ids. Each
 * definition carries a French label, the component it concerns, a criticality, a data kind, the
 * ids it depends on, an integer setting and, for non-critical phases, a fallback description. Get
 * looks up a definition by id, and IsTransient classifies an exception chain by its innermost
 * error. StartupPhaseException wraps a failure together with the definition of the phase that
 * raised it.
 */
using System.IO;
using System.Linq;

namespace FusePlayer.Services;

internal static class StartupPhaseCatalog
{
    /// <summary>
    /// The constant names and the ids they hold often differ, for example Session holds
    /// "LoadUserPreferences" and Shell holds "CreateWindowObject"; dependency lists and Get compare
    /// the string values.
    /// </summary>
    internal const string Preferences = "LoadCriticalPreferences";
    internal const string Storage = "ResolveStorage";
    internal const string RecoveryState = "LoadStartupRecovery";
    internal const string Database = "InitializeDatabase";
    internal const string Session = "LoadUserPreferences";
    internal const string Theme = "InitializeTheme";
    internal const string Repository = "InitializeRepository";
    internal const string Navigation = "PrepareNavigation";
    internal const string Host = "PrepareLibraryHost";
    internal const string Display = "RecoverDisplay";
    internal const string Shell = "CreateWindowObject";
    internal const string Bounds = "RestoreBounds";
    internal const string Chrome = "InitializeChrome";
    internal const string Content = "InitializeWindowContent";
    internal const string Show = "ShowWindow";
    internal const string Placement = "ResolveInitialWindow";
    internal const string Splash = "PrepareSplash";
    internal const string HomeWindow = "PrepareMaximizedHome";
    internal const string Menus = "PrepareMenus";
    internal const string Home = "PrepareHome";
    internal const string Services = "PrepareInteractiveServices";
    internal const string Frame = "FinalizeInteractiveState";
    internal const string Commit = "CommitLastKnownGood";
    internal const string Secondary = "SecondaryStartup";

    /// <summary>
    /// Array order is not dependency order: Splash lists Chrome and Content lists Show, both
    /// further down, so phases must be ordered from their dependency lists, not by position. Traced
    /// through the lists, the window path runs Preferences, then Theme and Placement, Shell,
    /// Bounds, Chrome, Splash, Show, HomeWindow and Frame, and Commit and Secondary both wait for
    /// Frame. Critical entries have no Fallback and every Recoverable or Secondary entry has one;
    /// the integer before Fallback is 3 for Database and 1 elsewhere.
    /// </summary>
    internal static readonly StartupPhaseDefinition[] All =
    [
        new(Preferences, "Lire les préférences essentielles", "SessionStore.Theme", StartupCriticality.Recoverable, StartupDataKind.Presentation,
            [], 1,
            Fallback: "Thème Quabenor par défaut, préférence originale conservée"),
        new(Storage, "Accéder aux données locales", "StorageRootService", StartupCriticality.Critical, StartupDataKind.UserAuthoritative, [], 1),
        new(RecoveryState, "Examiner le démarrage précédent", "SafeModeService", StartupCriticality.Recoverable, StartupDataKind.Infrastructure, [Storage], 1,
            Fallback: "État temporaire en mémoire"),
        new(Database, "Ouvrir le catalogue", "QuabenorCatalogDatabase", StartupCriticality.Critical, StartupDataKind.UserAuthoritative, [Storage], 3),
        new(Session, "Charger les préférences", "SessionStore", StartupCriticality.Recoverable, StartupDataKind.UserAuthoritative, [Storage], 1,
            Fallback: "Sauvegarde validée ou mode sécurisé sans écriture"),
        new(Theme, "Préparer le thème", "ThemeService", StartupCriticality.Recoverable, StartupDataKind.Presentation, [Preferences], 1,
            Fallback: "Palette minimale locale"),
        new(Placement, "Résoudre le moniteur et l’état initial", "InitialWindowPlacement", StartupCriticality.Recoverable,
            StartupDataKind.Presentation, [Preferences], 1,
            Fallback: "Moniteur Windows et fenêtre maximisée par défaut"),
        new(Splash, "Préparer l’animation Quabenor intégrée", "MainWindow/StartupScreen",
            StartupCriticality.Critical, StartupDataKind.Presentation, [Chrome], 1),
        new(Repository, "Préparer les médias", "MediaRepository", StartupCriticality.Critical, StartupDataKind.UserAuthoritative, [Database, Session], 1),
        new(Navigation, "Préparer la navigation", "NavigationService", StartupCriticality.Recoverable, StartupDataKind.UserAuthoritative, [Session], 1,
            Fallback: "Historique en mémoire, original sauvegardé"),
        new(Host, "Connecter le moteur de médiathèque", "LibraryHostStartupClient", StartupCriticality.Secondary, StartupDataKind.Infrastructure, [Database], 1,
            Fallback: "Catalogue local hors ligne"),
        new(Display, "Restaurer l’affichage", "DisplayRefreshService", StartupCriticality.Recoverable, StartupDataKind.Infrastructure, [Storage], 1,
            Fallback: "Géométrie Windows actuelle ; journal de restauration conservé"),
        new(Shell, "Construire la fenêtre principale minimale", "MainWindow.SingleWindowStartup", StartupCriticality.Critical, StartupDataKind.Presentation, [Theme, Placement], 1),
        new(Bounds, "Restaurer la géométrie de fenêtre", "InitialWindowPlacement", StartupCriticality.Recoverable,
            StartupDataKind.Presentation, [Shell], 1,
            Fallback: "Géométrie Windows sûre, préférence conservée"),
        new(Chrome, "Préparer le chrome de fenêtre", "WindowChrome/Caption", StartupCriticality.Critical, StartupDataKind.Presentation, [Bounds], 1),
        new(Content, "Initialiser le contenu de fenêtre", "MainWindow.InitializeStartupView/InitializeStartupContent",
            StartupCriticality.Critical, StartupDataKind.Presentation, [Show, Repository, Navigation], 1),
        new(Show, "Afficher le shell et l’animation intégrée", "MainWindow.ShowStartupAsync", StartupCriticality.Critical, StartupDataKind.Presentation, [Splash], 1),
        new(Menus, "Préparer les menus", "ContextMenuCatalog", StartupCriticality.Recoverable, StartupDataKind.Presentation, [Shell], 1,
            Fallback: "Menu Quabenor de secours et icône d’information"),
        new(Home, "Préparer l’Accueil", "HomeViewModel/LibraryHomeSnapshotStore", StartupCriticality.Recoverable, StartupDataKind.Derived, [Shell, Repository], 1,
            Fallback: "Accueil minimal, médiathèques et données conservées"),
        new(Services, "Préparer les services interactifs", "AudioEndpointMonitor/WindowCommands",
            StartupCriticality.Recoverable, StartupDataKind.Infrastructure, [Shell], 1,
            Fallback: "Services optionnels différés à leur première utilisation"),
        new(HomeWindow, "Préparer l’Accueil maximisé", "App/WindowChrome/HomeLayout", StartupCriticality.Recoverable,
            StartupDataKind.Presentation, [Show, Home, Services], 1,
            Fallback: "Fenêtre valide si Windows refuse la maximisation"),
        new(Frame, "Valider le premier affichage", "WPF/WindowChrome/DWM", StartupCriticality.Critical, StartupDataKind.Presentation, [HomeWindow, Menus, Home, Services], 1),
        new(Commit, "Enregistrer le démarrage réussi", "SafeModeService/StartupDiagnosticStore",
            StartupCriticality.Secondary, StartupDataKind.Infrastructure, [Frame], 1,
            Fallback: "Application utilisable ; diagnostic d’écriture"),
        new(Secondary, "Préparer les tâches secondaires", "BackgroundTaskScheduler",
            StartupCriticality.Secondary, StartupDataKind.Derived, [Frame], 1,
            Fallback: "Tâches différées sans bloquer l’ouverture")
    ];

    /// <summary>
    /// Single throws InvalidOperationException when no phase, or more than one, has the id; the 24
    /// ids in All are distinct, so only an unknown id fails. Matching is ordinal and
    /// case-sensitive.
    /// </summary>
    internal static StartupPhaseDefinition Get(string id)
        => All.Single(phase => phase.Id == id);

    /// <summary>
    /// Unwraps to the innermost exception before testing, so a wrapper such as
    /// StartupPhaseException is judged by its root cause. Only a SqliteException with
    /// SqliteErrorCode 5 or 6, or an IOException matching the check below, returns true; any other
    /// root returns false. The argument must not be null.
    /// </summary>
    internal static bool IsTransient(Exception error)
    {
        while (error.InnerException is not null) error = error.InnerException;
        if (error is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 5 or 6 }) return true;
        // Masking with 0xFFFF keeps only the low 16 bits, so an HResult of 0x80070020 compares as
        // 32 and counts as transient.
        return error is IOException && (error.HResult & 0xFFFF) is 32 or 33;
    }
}

/// <summary>
/// The message is built with invariant formatting as id, inner type name and HResult in eight
/// uppercase hex digits, or "0" when HResult is zero; an IOException with HResult 0x80070020 in the
/// Database phase gives "InitializeDatabase:IOException:80070020". The original exception remains
/// available as InnerException.
/// </summary>
internal sealed class StartupPhaseException(StartupPhaseDefinition definition, Exception inner)
    : Exception(FormattableString.Invariant($"{definition.Id}:{inner.GetType().Name}:{(inner.HResult == 0 ? "0" : inner.HResult.ToString("X8"))}"), inner)
{
    /// <summary>
    /// Exposes the failing phase's definition, including its criticality and fallback text.
    /// </summary>
    internal StartupPhaseDefinition Definition { get; } = definition;
}
