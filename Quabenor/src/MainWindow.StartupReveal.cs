/*
 * Runs two jobs for the main window. Skipper edits (saving a mark, setting an audio reference,
 * ignoring a detection) run on the background scheduler and read the catalog back. A shared busy
 * flag and a revision counter drop results that come back for a stale file or after a newer
 * change. Window startup is the second job: PrepareShellForInteraction must set MainWindowReady
 * before InitializeApplicationAsync is called. CompleteApplicationStartupAsync then runs named
 * coordinator phases in order, each with a fallback, and reveals and releases the shell. Secondary
 * work is started afterwards without being awaited.
 */
using FusePlayer.Controls;
using FusePlayer.Models;
using FusePlayer.Services;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace FusePlayer;

public partial class MainWindow
{
 /// <summary>
 /// Bumping _skipperRevision and cancelling the scan makes any in-flight scan or edit result fail
 /// the revision check after its await. A missing stamp throws FileNotFoundException, which is an
 /// IOException, so it ends in the SaveFailed toast rather than escaping. A null range clears the
 /// mark and shows the Cleared toast. The finally block resets _skipperBusy only if the revision is
 /// still this call's own. If it moved on, the flag is left as it is.
 /// </summary>
 private async System.Threading.Tasks.Task SaveSkipperMarkAsync(SkipperBinding binding,SkipperRange? range){if(_skipperBusy||!IsCurrentSkipperBinding(binding))return;_skipperBusy=true;CancelSkipperScan();int revision=++_skipperRevision;try{var data=await _backgroundTaskScheduler.Schedule("player.skipper.save",BackgroundWorkPriority.PlaybackCritical,BackgroundResource.Disk,token=>{token.ThrowIfCancellationRequested();var stamp=binding.File.ReadStamp()??throw new FileNotFoundException();_skipperCatalog.SetMark(binding.File,stamp,range);return _skipperCatalog.Read(binding.File,stamp);});if(revision!=_skipperRevision||!IsCurrentSkipperBinding(binding))return;ApplySkipperData(data);_skipperDraftStart=null;ShowToast(range==null?LocalizationService.GetKey("Playback.Skipper.Cleared"):LocalizationService.GetKey("Playback.Skipper.Saved"));}catch(OperationCanceledException){}catch(Exception ex)when(IsSkipperIoError(ex)){TraceSkipperFailure("save",ex);if(revision==_skipperRevision&&IsCurrentSkipperBinding(binding))ShowToast(LocalizationService.GetKey("Playback.Skipper.SaveFailed"));}finally{if(revision==_skipperRevision)_skipperBusy=false;}}
 /// <summary>
 /// The reference length must fall within 13000 to MaximumChapterSkipMs. For example, 60000..70000
 /// gives 10000, which is rejected with a toast before _skipperBusy is set. Unlike a save, this
 /// keeps the current revision. The job returns null when the fingerprint is unusable, when the
 /// file's stamp changed during decoding, or when SetReference refuses. On success, busy is cleared
 /// before LoadSkipperAsync is started, which is not awaited. A FileNotFoundException whose message
 /// is exactly "FFmpeg" maps to the FfmpegMissing toast. A missing stamp has a different message
 /// and shows ReferenceFailed.
 /// </summary>
 private async System.Threading.Tasks.Task SetSkipperReferenceAsync(SkipperBinding binding,SkipperRange range){if(_skipperBusy||!IsCurrentSkipperBinding(binding))return;long duration=range.End-range.Start;if(duration<13000||duration>MaximumChapterSkipMs){ShowToast(LocalizationService.GetKey("Playback.Skipper.ReferenceDuration"));return;}_skipperBusy=true;int revision=_skipperRevision;ShowToast(LocalizationService.GetKey("Playback.Skipper.Analyzing"));try{var data=await _backgroundTaskScheduler.ScheduleAsync("player.skipper.reference",BackgroundWorkPriority.PlaybackCritical,BackgroundResource.Cpu,async token=>{var stamp=binding.File.ReadStamp()??throw new FileNotFoundException();var fp=await SkipperAudio.DecodeAsync(binding.File.Path,range.Start,duration,token).ConfigureAwait(false);if(!SkipperAudio.CanUseReference(fp)||binding.File.ReadStamp()!=stamp||!_skipperCatalog.SetReference(binding.File,stamp,range,fp))return null;return _skipperCatalog.Read(binding.File,stamp);});if(revision!=_skipperRevision||!IsCurrentSkipperBinding(binding))return;if(data?.Reference!=null){ShowToast(LocalizationService.GetKey("Playback.Skipper.ReferenceSaved"));_skipperBusy=false;LoadSkipperAsync(binding);}else ShowToast(LocalizationService.GetKey("Playback.Skipper.ReferenceFailed"));}catch(OperationCanceledException){}catch(Exception ex)when(IsSkipperIoError(ex)){TraceSkipperFailure("reference",ex);if(revision==_skipperRevision&&IsCurrentSkipperBinding(binding))ShowToast(ex is FileNotFoundException { Message: "FFmpeg" }?LocalizationService.GetKey("Playback.Skipper.FfmpegMissing"):LocalizationService.GetKey("Playback.Skipper.ReferenceFailed"));}finally{if(revision==_skipperRevision)_skipperBusy=false;}}
 /// <summary>
 /// Stores a match for referenceId with the ignore argument set to true, then applies the re-read
 /// data. It neither bumps the revision nor cancels a running scan, so it only discards its own
 /// result if something else changed the revision meanwhile.
 /// </summary>
 private async System.Threading.Tasks.Task IgnoreSkipperDetectionAsync(SkipperBinding binding,Guid referenceId){if(_skipperBusy||!IsCurrentSkipperBinding(binding))return;_skipperBusy=true;int revision=_skipperRevision;try{var data=await _backgroundTaskScheduler.Schedule("player.skipper.save",BackgroundWorkPriority.PlaybackCritical,BackgroundResource.Disk,token=>{token.ThrowIfCancellationRequested();var stamp=binding.File.ReadStamp()??throw new FileNotFoundException();_skipperCatalog.SaveMatch(binding.File,new SkipperMatch(referenceId,stamp,null,0,true));return _skipperCatalog.Read(binding.File,stamp);});if(revision==_skipperRevision&&IsCurrentSkipperBinding(binding)){ApplySkipperData(data);ShowToast(LocalizationService.GetKey("Playback.Skipper.Ignored"));}}catch(OperationCanceledException){}catch(Exception ex)when(IsSkipperIoError(ex)){TraceSkipperFailure("ignore",ex);if(revision==_skipperRevision&&IsCurrentSkipperBinding(binding))ShowToast(LocalizationService.GetKey("Playback.Skipper.SaveFailed"));}finally{if(revision==_skipperRevision)_skipperBusy=false;}}
 /// <summary>
 /// Filters the skipper catch blocks. Any exception type not listed here propagates out of the
 /// returned task, while OperationCanceledException is swallowed separately by each caller.
 /// </summary>
 private static bool IsSkipperIoError(Exception error)=>error is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or JsonException;
 /// <summary>
 /// Only the exception's type name is traced, not its message.
 /// </summary>
 private static void TraceSkipperFailure(string phase,Exception error)=>UiPerformanceTrace.Event("SKIPPER_FAILED","phase="+phase+" reason="+error.GetType().Name);

    /// <summary>
    /// Set true only by PrepareShellForInteraction, and required by InitializeApplicationAsync.
    /// </summary>
    internal bool MainWindowReady { get; private set; }

    internal Task InitializeApplicationAsync()
    {
        if (!MainWindowReady || !IsLoaded)
            throw new InvalidOperationException("Le premier affichage du shell doit précéder l’initialisation des vues.");
        // ??= starts the startup sequence once. Repeated calls return the same combined completion
        // task.
        _startupExecution ??= CompleteApplicationStartupAsync();
        return StartupCompletion;
    }

    internal void PrepareShellForInteraction()
    {
        // Throws when called off the window's dispatcher thread.
        VerifyAccess();
        if (!_initialized || !IsVisible || IsStartupStopping)
            throw new InvalidOperationException("Le shell unique doit être visible et son contenu initialisé.");
        var chrome=WindowChrome.GetWindowChrome(this);
        var dpi=VisualTreeHelper.GetDpi(this);
        // Rejects a shell without chrome, caption or title bar, without an HWND, or with a
        // non-finite or non-positive horizontal DPI scale, width or height. Only the X scale is
        // checked.
        if(chrome==null||WindowCloseCaption==null||TitleBar==null||new WindowInteropHelper(this).Handle==IntPtr.Zero||
           !double.IsFinite(dpi.DpiScaleX)||dpi.DpiScaleX<=0||!double.IsFinite(Width)||Width<=0||
           !double.IsFinite(Height)||Height<=0)
            throw new InvalidOperationException("Chrome, DPI ou dimensions du shell invalides avant Show.");
        // Layout is forced before the ready flag is set, so the window is measured once it is
        // marked ready.
        UpdateLayout();
        MainWindowReady=true;
        ApplicationStartup.SetContext("window.ready_to_show",true);
        ApplicationStartup.Diagnostic("MAIN_WINDOW_READY_FOR_INTERACTION",$"state={WindowState} dpi={dpi.PixelsPerInchX} visible={IsVisible} single_window=true");
    }

    private async Task<T> TraceStartupLibraryOperationAsync<T>(MediaLibraryData library,string operation,
        Func<Task<T>> action,int? files=null)
    {
        // L’objet « home » et « library » ne soit renseignés que pendant le démarrage ; hors
        // démarrage les branches de traçage ne changent pas le comportement.
        bool tracingStartup=!_applicationStartupReady;
        var watch=Stopwatch.StartNew();
        if(tracingStartup)
        {
            ApplicationStartup.SetContext("home.state","preparing persisted projection");
            ApplicationStartup.SetContext("home.library",library.Name);
            ApplicationStartup.SetContext("home.operation",operation);
            ApplicationStartup.SetContext("home.files",files);
            ApplicationStartup.Diagnostic("STARTUP_HOME_OPERATION_BEGIN",
                $"library={library.Name} operation={operation} files={files}");
        }
        try
        {
            // WaitAsync stops waiting when startup is cancelled, even after startup, but it does
            // not cancel the action itself, which may keep running.
            var result=await action().WaitAsync(ApplicationStartup.Cancellation);
            if(tracingStartup)
                ApplicationStartup.Diagnostic("STARTUP_HOME_OPERATION_READY",
                    $"library={library.Name} operation={operation} duration_ms={watch.ElapsedMilliseconds}");
            return result;
        }
        catch(Exception ex)
        {
            if(tracingStartup)
                ApplicationStartup.Diagnostic("STARTUP_HOME_OPERATION_FAILED",
                    $"library={library.Name} operation={operation} duration_ms={watch.ElapsedMilliseconds} error={ex}");
            // A bare throw rethrows with the original stack after the failure has been traced.
            throw;
        }
    }

    private Task TraceStartupLibraryOperationAsync(MediaLibraryData library,string operation,
        Func<Task> action,int? files=null)
    {
        // Adapts a result-less action to the generic overload by returning a dummy true.
        return TraceStartupLibraryOperationAsync(library,operation,async()=>{await action();return true;},files);
    }

    private async Task TrackDeferredStartupBaselinesAsync()
    {
        // Nothing runs until the coordinator's Released task completes.
        await ApplicationStartup.Released;
        // Iterating a copy lets each library be removed from the pending set inside the loop.
        foreach(var library in _startupBaselineTrackingPending.ToArray())
        {
            if(IsStartupStopping)
                return;
            _startupBaselineTrackingPending.Remove(library);
            // Libraries deleted since startup are dropped without tracking.
            if(!_mediaLibraries.Contains(library))
                continue;
            try
            {
                if(_libraryFileCache.TryGetValue(library,out var files))
                    await TrackLibraryFileChangesAsync(library,files,BackgroundWorkPriority.Maintenance,true);
            }
            catch(OperationCanceledException) when(IsStartupStopping){break;}
            catch(Exception ex)
            {
                await ApplicationStartup.RecordRecoveryAsync(StartupPhaseCatalog.Get("SecondaryStartup"),ex,"Suivi des fichiers différé pour "+library.Name+". L’Accueil reste disponible à partir du catalogue.");
            }
        }
    }

    private void ShowDegradedStartupHome()
    {
        // Fallback for the PrepareHome phase. Bumping both generations marks pending snapshot
        // saves and preloads as outdated. Clearing the queued and pending flags stops further card
        // layout and refresh. Setting _startupHomeReady lets later phases continue.
        _startupHomeDegraded=true;
        Interlocked.Increment(ref _libraryHomeSnapshotSaveGeneration);
        _libraryStartupPreloadGeneration++;
        _libraryStartupPreloadInProgress=false;
        _libraryHomeCardLayoutPending=false;
        _libraryHomeRefreshQueued=false;
        _startupHomeReady=true;
        ActivateLibraryHomePage(false);
        ApplicationStartup.SetContext("home.state","degraded; catalogue preserved; projection writes suspended");
    }

    private void RenderDegradedHomeContent()
    {
        // Drops the current selection and the last rendered sections, hides every library panel
        // and leaves only the localized empty state.
        _isLibraryPlaylistsVisible=false;
        _selectedMediaLibrary=null;
        _selectedCustomPlaylist=null;
        _libraryHomeLastRenderedSections=null;
        LibraryHomeSectionsPanel.Children.Clear();
        LibraryHomeSectionsScrollViewer.Visibility=Visibility.Collapsed;
        LibraryFolderItemsPanel.Visibility=Visibility.Collapsed;
        LibraryPlaylistsPanel.Visibility=Visibility.Collapsed;
        LibraryMediaDetailsPanel.Visibility=Visibility.Collapsed;
        LibraryPersonDetailsPanel.Visibility=Visibility.Collapsed;
        LibraryFilterBar.Visibility=Visibility.Collapsed;
        LibraryContentEmptyState.Visibility=Visibility.Visible;
        LibraryContentTitleText.Text=LocalizationService.Get("Accueil");
        LibraryContentSubtitleText.Text=LocalizationService.Get("Sélectionnez une médiathèque à gauche pour afficher son contenu.");
        LibraryContentSubtitleText.Visibility=Visibility.Visible;
        LibraryNoMediaText.Text=LocalizationService.Get("Accueil temporairement simplifié");
        LibraryNoMediaDescription.Text=LocalizationService.Get("Vos médiathèques restent accessibles à gauche. Le Centre de santé contient le diagnostic et les possibilités de récupération.");
    }

    /// <summary>
    /// True once the window is closing, a close was requested, the coordinator is closing, or the
    /// dispatcher has begun shutdown.
    /// </summary>
    private bool IsStartupStopping => _isClosing || _startupCloseRequested || ApplicationStartup.IsClosing || Dispatcher.HasShutdownStarted;
    /// <summary>
    /// Before the sequence starts this is only the completion source. Afterwards, a fault in the
    /// sequence task itself also surfaces here.
    /// </summary>
    internal Task StartupCompletion => _startupExecution is null ? _startupCompletion.Task : Task.WhenAll(_startupExecution, _startupCompletion.Task);
    private StartupCoordinator ApplicationStartup => ((App)Application.Current).StartupCoordinator;
    internal Task StartupShellLoaded => _startupShellLoaded.Task;

    private async Task CompleteApplicationStartupAsync()
    {
        // The preparing flag keeps a second entry from running the sequence again. It is never
        // reset in this method.
        if(_applicationStartupPreparing || IsStartupStopping)
            return;
        _applicationStartupPreparing=true;
        try
        {
            var cancellation=ApplicationStartup.Cancellation;
            cancellation.ThrowIfCancellationRequested();
            ApplicationStartup.Phase(ApplicationStartupState.PreparingHome,"Préparation des médiathèques et de l’Accueil…");

            // Each phase's lambda is the normal path and the second lambda is its fallback.
            // FindResource throws when a style is absent, which sends this phase to the fallback.
            await ApplicationStartup.RunPhaseAsync("PrepareMenus",async token=>{
                FindResource("QuabenorContextMenuStyle");
                FindResource("QuabenorContextActionIconStyle");
                FindResource("QuabenorDestructiveContextActionIconStyle");
                // Collects the distinct icons across every menu context, resolving each definition
                // with both flag values.
                var cardIcons=Enum.GetValues<ContextMenuContext>()
                    .SelectMany(ContextMenuCatalog.For)
                    .SelectMany(definition=>new[]{definition.ResolveIcon(false),definition.ResolveIcon(true)})
                    .Distinct()
                    .ToArray();
                foreach(var cardIcon in cardIcons)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var item=new MenuItem();
                    ContextMenuIconService.Apply(item,cardIcon,false);
                    ((FuseActionIcon)item.Icon).Measure(new Size(28,28));
                    // Yields at Background priority after each icon so input and rendering are not
                    // starved while icons are prepared.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
                cancellation.ThrowIfCancellationRequested();
                UiPerformanceTrace.Event("STARTUP_MENUS_READY","definitions=validated icons=prepared");
                _startupMenusReady=true;
                ApplicationStartup.SetContext("menus.state","validated");
            },(error,token)=>{
                // The recovery dictionary overwrites application resources key by key. Either path
                // sets _startupMenusReady.
                var recovery=new ResourceDictionary{Source=new Uri("/Quabenor;component/Themes/RecoveryMenus.xaml",UriKind.Relative)};
                foreach(var key in recovery.Keys)
                    Application.Current.Resources[key]=recovery[key];
                ContextMenuIconService.RecoveryRendering=true;
                _startupMenusReady=true;
                ApplicationStartup.SetContext("menus.state","recovery styles; information icon");
                return Task.CompletedTask;
            });

            await ApplicationStartup.RunPhaseAsync("PrepareHome",async token=>{
            // In safe mode, or with no libraries, data loading is skipped and only the empty home
            // is activated.
            if(!_safeMode.IsSafeMode&&_mediaLibraries.Count>0)
            {
                QueueLibraryStartupPreload();
                var preload=_libraryStartupPreloadTask??throw new InvalidOperationException("La préparation locale n’a pas démarré.");
                // Waits for whichever comes first: the critical home data being published or the
                // preload task ending.
                await Task.WhenAny(_criticalHomeData.Task,preload).WaitAsync(cancellation);
                // A preload that finished without publishing is awaited to surface its own fault
                // first. If it ended cleanly, this is an error anyway.
                if(preload.IsCompleted&&!_criticalHomeData.Task.IsCompleted)
                {
                    await preload;
                    throw new InvalidOperationException("Le préchargement s’est terminé avant de publier les données de l’Accueil.");
                }
                // Even after data was published, a faulted or cancelled preload is rethrown, which
                // fails the phase.
                if(preload.IsFaulted||preload.IsCanceled)
                    await preload;
                await _criticalHomeData.Task.WaitAsync(cancellation);
                cancellation.ThrowIfCancellationRequested();
                _libraryStartupPreloadInProgress=false;
                // Sections must build and be complete. A partial build is treated as corrupt data
                // and goes to the degraded home.
                if(!TryBuildLibraryHomeSections(true,out var preloadedSections,out var preloadedComplete)||!preloadedComplete)
                    throw new InvalidDataException("Les données essentielles de l’Accueil sont incomplètes.");
                // An empty result is re-verified through a reload before it is trusted.
                if(preloadedSections.Count==0&&ShouldVerifyLibraryHomeEmptyState())
                {
                    QueueLibraryHomeReload("startup_empty_verification");
                    var emptyReload=_libraryHomeReloadTask;
                    if(emptyReload!=null)await emptyReload.WaitAsync(cancellation);
                }
            }
            // Returns without throwing so that stopping or an earlier failure does not trigger the
            // degraded fallback.
            if(IsStartupStopping||ApplicationStartup.HasFailed)return;
            ActivateLibraryHomePage(true);
            RefreshLibraryHomeSections("startup_critical_data_ready");
            await Dispatcher.InvokeAsync(()=>StartupRoot.UpdateLayout(),DispatcherPriority.Loaded);
            // After rendering, a home that should hold sections but rendered none is treated as
            // failed.
            if(!_safeMode.IsSafeMode&&ShouldVerifyLibraryHomeEmptyState()&&
               (_libraryHomeLastRenderedSections is not { Length: > 0 }))
                throw new InvalidDataException("L’Accueil n’a pas pu être préparé à partir du catalogue local.");
            var preparedHomeSections=_libraryHomeLastRenderedSections;
            if(preparedHomeSections is { Length: > 0 })
            {
                // Card layout needs a measured viewport width, so rendering waits for it and
                // throws if it is still unmeasured.
                await WaitForStartupViewportAsync();
                if(!TryGetLibraryHomeViewportWidth(out _))
                    throw new InvalidOperationException("La surface de l’Accueil n’est pas encore mesurée.");
                RenderLibraryHomeSections(preparedHomeSections,false);
                await Dispatcher.InvokeAsync(()=>StartupRoot.UpdateLayout(),DispatcherPriority.Loaded);
                // Card layout still pending after the Loaded-priority pass means the home is not
                // ready to show.
                if(_libraryHomeCardLayoutPending)
                    throw new InvalidOperationException("La disposition de l’Accueil n’est pas prête.");
            }
            UiPerformanceTrace.Event("STARTUP_HOME_READY",$"libraries={_mediaLibraries.Count} sections={LibraryHomeSectionsPanel.Children.Count} safe_mode={_safeMode.IsSafeMode}");
            _startupHomeReady=true;
            ApplicationStartup.SetContext("home.state","validated");
            },(error,token)=>{
                ShowDegradedStartupHome();
                return Task.CompletedTask;
            });

            ApplicationStartup.Phase(ApplicationStartupState.FinalizingUi,"Finalisation de Quabenor…");
            // Starts the coordinator's final validation on this dispatcher before the remaining
            // phases.
            ApplicationStartup.BeginFinalValidation(Dispatcher);
            await ApplicationStartup.RunPhaseAsync("PrepareInteractiveServices",token=>PrepareInteractiveStartupServicesAsync(),(error,token)=>{
                // When the services fail, a cloned snapshot of the libraries is still taken, and
                // services are marked ready so playback can proceed.
                _startupLibrarySnapshot=_mediaLibraries.Select(CloneMediaLibrary).ToArray();
                _startupServicesReady=true;
                ApplicationStartup.SetContext("services.state","optional monitoring unavailable; playback self-validates");
                return Task.CompletedTask;
            });
            if(IsStartupStopping||ApplicationStartup.HasFailed)return;

            // Both the normal and fallback paths are delegated to the App, each with this window
            // and true.
            await ApplicationStartup.RunPhaseAsync("PrepareMaximizedHome",token=>((App)Application.Current).PrepareMaximizedHomeAsync(this,true),
                (error,token)=>((App)Application.Current).UseStartupWindowFallbackAsync(this,error,true));

            await ApplicationStartup.RunPhaseAsync("FinalizeInteractiveState",async token=>{
                // The shell is enabled first so that the ContextIdle layout pass and the
                // first-frame check see the interactive tree.
                AppShell.IsEnabled=true;
                await Dispatcher.InvokeAsync(()=>StartupRoot.UpdateLayout(),DispatcherPriority.ContextIdle);
                await PrepareFirstInteractiveFrameAsync(cancellation);
                // The final readiness check reports its reason, which becomes part of the
                // exception message.
                if(!CanEnterInteractiveState(out var finalIssue))
                    throw new InvalidOperationException("Quabenor n’est pas encore prêt : "+finalIssue);
                var latestDpi=VisualTreeHelper.GetDpi(this);
                ApplicationStartup.SetContext("display.dpi",$"{latestDpi.PixelsPerInchX:F1}x{latestDpi.PixelsPerInchY:F1}");
                ApplicationStartup.SetContext("display.logical_viewport",$"{ActualWidth:F1}x{ActualHeight:F1}");
                ApplicationStartup.SetContext("scheduler.state","ready; secondary work deferred");
            });
            ApplicationStartup.Phase(ApplicationStartupState.Ready,"Quabenor est prêt.");
            // Stopping and failure are checked again after the reveal, since either may have
            // happened while it was awaited.
            await ((App)Application.Current).CommitStartupRevealAsync(this);
            if (IsStartupStopping || ApplicationStartup.HasFailed)
                return;
            // Setting this flag also ends startup tracing in TraceStartupLibraryOperationAsync and
            // makes later catches treat errors as recoveries.
            _applicationStartupReady=true;
            if (IsActive)
                BringFullscreenWindowsAboveTaskbar();
            AppShell.IsEnabled = true;
            AppShell.IsHitTestVisible = true;
            Keyboard.ClearFocus();
            // TrackDeferredStartupBaselinesAsync waits on the coordinator's Released task.
            ApplicationStartup.Release();
            QueueGlobalLibraryViewPreferenceMigration();
            // Only the completion source is settled here. StartupCompletion also waits for this
            // method, including the last-known-good commit below.
            _startupCompletion.TrySetResult();

            // Validation marks and telemetry run on the thread pool. The fallback ignores their
            // failure.
            await ApplicationStartup.RunPhaseAsync("CommitLastKnownGood",token=>Task.Run(async()=>{
                _safeMode.MarkValidated();
                _sessionStore.MarkCurrentValidated();
                await ApplicationStartup.CompleteTelemetryAsync(_safeMode.IsSafeMode);
            },token),(error,token)=>Task.CompletedTask);

            // Secondary work is not awaited, so StartupCompletion does not wait for it. Its task
            // is handed to the coordinator for observation.
            _secondaryStartupExecution = ApplicationStartup.RunPhaseAsync("SecondaryStartup",token=>StartSecondaryStartupWorkAsync(),(error,token)=>Task.CompletedTask);
            ApplicationStartup.ObserveDiagnosticTask(_secondaryStartupExecution);
            // A pending external open request takes precedence. Command-line media is opened only
            // outside safe mode.
            var pendingOpen=_pendingStartupOpenLocations;
            if(pendingOpen!=null)
            {
                _pendingStartupOpenLocations=null;
                HandleExternalOpenRequest(pendingOpen);
            }
            else if(!_safeMode.IsSafeMode)
                OpenCommandLineMedia();
            ApplicationStartup.ObserveDiagnosticTask(OfferTmdbSetupAtStartupAsync());
            StartStableUpdateCheck();
        }
        catch(Exception ex)
        {
            // Any failure while stopping only cancels the completion.
            if (IsStartupStopping)
            {
                _startupCompletion.TrySetCanceled();
                return;
            }
            // After the reveal, errors are recorded as a recovery and the app stays usable.
            if (_applicationStartupReady)
            {
                await ApplicationStartup.RecordRecoveryAsync(StartupPhaseCatalog.Get("SecondaryStartup"),ex,"Continuation de démarrage secondaire interrompue ; application utilisable.");
                return;
            }
            // Before the reveal, the failure is recorded in safe mode and with the coordinator,
            // faults the completion, and leaves the shell disabled.
            _safeMode.MarkFailure(ex);
            ApplicationStartup.Fail(ex);
            _startupCompletion.TrySetException(ex);
            AppShell.IsEnabled = false;
        }
    }
}
