namespace FusePlayer.Services;

/// <summary>
/// The startup phase ids of StartupPhaseCatalog as names, in catalogue order: nameof gives the id
/// string the catalogue and the coordinator use.
/// </summary>
internal enum StartupPhaseId
{
    LoadCriticalPreferences,
    ResolveStorage,
    LoadStartupRecovery,
    InitializeDatabase,
    LoadUserPreferences,
    InitializeTheme,
    ResolveInitialWindow,
    PrepareSplash,
    InitializeRepository,
    PrepareNavigation,
    PrepareLibraryHost,
    RecoverDisplay,
    CreateWindowObject,
    RestoreBounds,
    InitializeChrome,
    InitializeWindowContent,
    ShowWindow,
    PrepareMenus,
    PrepareHome,
    PrepareInteractiveServices,
    PrepareMaximizedHome,
    FinalizeInteractiveState,
    CommitLastKnownGood,
    SecondaryStartup
}
