/*
 * Chooses the cache policy in effect, either from one of four fixed presets or from a user-edited
 * custom policy. Both live in the stored preferences. Current and Change derive the active policy
 * the same way: a preset by name, or the validated custom policy with LocalIntelligent as the
 * fallback. Select switches between profiles, and Change applies an edit that always ends in the
 * Custom profile. Both save the preferences, trace the change and then raise Changed.
 */
namespace FusePlayer.Services;

internal sealed record CachePolicy
{
    /// <summary>
    /// Null means no size limit; CacheQuotaService then allows every write.
    /// </summary>
    public long? MaxCacheBytes { get; init; }
    public bool KeepOriginalImages { get; init; } = true;
    public bool PrepareMultipleThumbnailSizes { get; init; } = true;
    public bool DownloadBiographies { get; init; } = true;
    public bool DownloadFilmographies { get; init; } = true;
    public bool DownloadTrailers { get; init; }
    public int ActorPreloadDepth { get; init; } = 1;
    public bool ProtectOwnedMediaData { get; init; } = true;
    public int DeletedMediaRetentionDays { get; init; } = 90;
    public bool SuspendPrefetchDuringPlayback { get; init; } = true;
    public bool ReduceWorkOnBattery { get; init; } = true;
}

internal static class CacheProfileService
{
    /// <summary>
    /// Raised after the new preferences are saved, on the caller's thread.
    /// </summary>
    internal static event Action? Changed;
    internal static CacheProfile ActiveProfile => QuabenorStoragePaths.Current.ActiveProfile;

    internal static CachePolicy Current
    {
        get
        {
            var preferences = QuabenorStoragePaths.Current;
            // A custom policy is revalidated on each read, so out-of-range stored values never
            // reach callers. Presets are returned as built.
            return preferences.ActiveProfile == CacheProfile.Custom
                ? Validate(preferences.CustomCachePolicy ?? Preset(CacheProfile.LocalIntelligent))
                : Preset(preferences.ActiveProfile);
        }
    }

    /// <summary>
    /// Any value not listed, including Custom, shows the custom label.
    /// </summary>
    internal static string DisplayName(CacheProfile profile) => profile switch
    {
        CacheProfile.LocalIntegral => "Local intégral — Recommandé par Quabenor",
        CacheProfile.LocalIntelligent => "Local intelligent",
        CacheProfile.Balanced => "Équilibré",
        CacheProfile.SpaceSaving => "Économie d’espace",
        _ => "Personnalisé"
    };

    /// <summary>
    /// 2^30 bytes.
    /// </summary>
    private const long GiB = 1_073_741_824L;

    internal static CachePolicy Preset(CacheProfile profile) => profile switch
    {
        CacheProfile.LocalIntegral => new()
        {
            ActorPreloadDepth = 3,
            DeletedMediaRetentionDays = -1
        },
        CacheProfile.LocalIntelligent => new() { DownloadFilmographies = false },
        CacheProfile.Balanced => new()
        {
            KeepOriginalImages = false,
            PrepareMultipleThumbnailSizes = false,
            DownloadBiographies = false,
            DownloadFilmographies = false,
            ActorPreloadDepth = 0,
            DeletedMediaRetentionDays = 30
        },
        CacheProfile.SpaceSaving => new()
        {
            MaxCacheBytes = 5L * GiB,
            KeepOriginalImages = false,
            PrepareMultipleThumbnailSizes = false,
            DownloadBiographies = false,
            DownloadFilmographies = false,
            ActorPreloadDepth = 0,
            DeletedMediaRetentionDays = 7
        },
        _ => new()
    };

    /// <summary>
    /// Returns a copy with the numeric fields forced into range. For example, a 512 MiB limit rises
    /// to 1 GiB, a zero or negative limit becomes null, a preload depth of 5 drops to 3, and a
    /// retention of 5000 days drops to 3650. Any negative retention becomes -1.
    /// </summary>
    internal static CachePolicy Validate(CachePolicy policy)
    {
        var validated = policy with
        {
            MaxCacheBytes = policy.MaxCacheBytes is > 0
                ? Math.Clamp(policy.MaxCacheBytes.Value, GiB, 100_000L * GiB)
                : null,
            ActorPreloadDepth = Math.Clamp(policy.ActorPreloadDepth, 0, 3),
            DeletedMediaRetentionDays = policy.DeletedMediaRetentionDays < 0
                ? -1
                : Math.Clamp(policy.DeletedMediaRetentionDays, 0, 3_650)
        };
        return validated;
    }

    /// <summary>
    /// Selecting the current profile saves nothing and raises no event. CustomCachePolicy is left
    /// untouched, so selecting Custom again restores the previous custom settings.
    /// </summary>
    internal static void Select(CacheProfile profile)
    {
        if (!Enum.IsDefined(profile)) throw new ArgumentOutOfRangeException(nameof(profile));
        var preferences = QuabenorStoragePaths.Current;
        if (preferences.ActiveProfile == profile) return;
        preferences.ActiveProfile = profile;
        QuabenorStoragePaths.Save(preferences);
        BackgroundSchedulerTrace.Event("CACHE_PROFILE_CHANGED", $"profile={profile}");
        Changed?.Invoke();
    }

    /// <summary>
    /// The edit receives the effective policy, so editing from Balanced starts from Balanced's
    /// values. Any real change turns the profile into Custom.
    /// </summary>
    internal static void Change(Func<CachePolicy, CachePolicy> edit)
    {
        var preferences = QuabenorStoragePaths.Current;
        var current = preferences.ActiveProfile == CacheProfile.Custom
            ? Validate(preferences.CustomCachePolicy ?? Preset(CacheProfile.LocalIntelligent))
            : Preset(preferences.ActiveProfile);
        var changed = Validate(edit(current));
        // Records compare by value, so an edit that changes nothing after clamping does not save
        // or notify.
        if (changed == current) return;
        preferences.CustomCachePolicy = changed;
        preferences.ActiveProfile = CacheProfile.Custom;
        QuabenorStoragePaths.Save(preferences);
        BackgroundSchedulerTrace.Event("CACHE_PROFILE_CHANGED", "profile=Custom");
        Changed?.Invoke();
    }
}
