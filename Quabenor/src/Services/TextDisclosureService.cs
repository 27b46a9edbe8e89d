/*
 * Keeps the current text disclosure settings as shared static state, answers per-kind enabled
 * checks from it, and raises Changed after Apply stores different settings.
 */
namespace FusePlayer.Services;

internal static class TextDisclosureService
{
	public static FusePlayer.Models.TextDisclosureSettings Current { get; private set; } = new FusePlayer.Models.TextDisclosureSettings();

	public static event Action? Changed;

	public static bool IsEnabled(TextDisclosureKind kind)
	{
		// Any kind other than MediaSynopsis reads the actor biography flag.
		return kind == TextDisclosureKind.MediaSynopsis
			? Current.MediaSynopsisEnabled
			: Current.ActorBiographyEnabled;
	}

	public static void Apply(FusePlayer.Models.TextDisclosureSettings settings)
	{
		var next = settings ?? new FusePlayer.Models.TextDisclosureSettings();
		if (Current == next) return;
		Current = next;
		Changed?.Invoke();
	}
}
