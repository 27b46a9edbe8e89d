namespace FusePlayer.Services;

/// <summary>
/// The WPF part of the trace: it needs a Dispatcher, so only the app compiles it.
/// </summary>
internal static partial class UiPerformanceTrace
{
    internal static void RenderAndInteractive(NavigationInteraction? interaction, System.Windows.Threading.Dispatcher dispatcher)
    {
        if (interaction is null) return;
        // The Render-priority callback marks the first frame. The nested ApplicationIdle callback
        // runs only after the dispatcher has drained higher-priority work, and counts as fully
        // interactive.
        dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // Stored on the interaction so the idle callback can report it in NAVIGATION_PERF.
            interaction.FirstRenderMs = Elapsed(interaction.Started);
            Event("FIRST_RENDER", $"id={interaction.Id} elapsed_ms={interaction.FirstRenderMs:F1} action={Clean(interaction.Action)}");
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
            {
                var elapsed = Elapsed(interaction.Started);
                Event("FULLY_INTERACTIVE", $"id={interaction.Id} elapsed_ms={elapsed:F1} action={Clean(interaction.Action)}");
                Event("NAVIGATION_PERF", $"id={interaction.Id} action={Clean(interaction.Action)} screen={Clean(interaction.Screen)} " +
                    $"first_render_ms={interaction.FirstRenderMs:F1} interactive_ms={elapsed:F1} duration_ms={elapsed:F1}");
                Event("INTERACTIVE", $"id={interaction.Id} elapsed_ms={elapsed:F1} " +
                    $"gc0={GC.CollectionCount(0)} gc1={GC.CollectionCount(1)} gc2={GC.CollectionCount(2)}");
            });
        });
    }
}
