/*
 * Copies a chosen subset of a PlayerSession into a versioned JSON envelope and reads such an
 * envelope back into another session. Export reads a fixed list of properties by reflection, then
 * adds known shortcuts, user layout presets, the active preset name, the effective accent and a
 * compact chapter-skip record. Import checks the envelope and then applies, in order, the
 * reflected properties, shortcuts, layouts, accent and skipper, counting each setting that took
 * effect. The accent and skipper readers also accept other key shapes (LiteAccent, Theme,
 * LiteSkipper, ChapterSkip). A value that fails a size, range or decode check is skipped without
 * stopping the import.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FusePlayer.Services;

internal static class PlayerSettingsTransfer
{
    /// <summary>
    /// Written on export, and on import the document's Format must equal it exactly, compared
    /// ordinally and case-sensitively.
    /// </summary>
    private const string Format = "Quabenor.PlayerSettings";
    /// <summary>
    /// Import rejects only versions greater than this, so any Version of 1 or lower, including 0 or
    /// a negative number, is accepted.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Limit in UTF-8 bytes: 32 × 1024 × 1024 = 33,554,432.
    /// </summary>
    private const int MaximumBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Property names copied by reflection in both directions. Each must name a public property of
    /// PlayerSession, because the lookup below uses the null-forgiving operator; a name that
    /// doesn't match leaves a null entry, and the export and import loops would throw on it.
    /// </summary>
    private static readonly string[] Fields =
    [
        "TopmostBehavior", "DisablePlayerToolTips", "ShowControlsOnJump", "UseNormalControlsDelayForSeek",
        "SeekControlsAutoHideDelayMilliseconds", "AlwaysPrioritizeForcedSubtitles", "SubtitleAutoAlignmentEnabled",
        "AudioAutoAlignmentEnabled", "PreferredForcedSubtitleProfile", "VideoZoom", "VideoAspectRatio",
        "Volume", "ResetVolumeOnStartup", "StartupVolume", "RewindSeconds", "ForwardSeconds",
        "PrioritizeChapters", "PlayNextMediaAutomatically", "EnhancedPlaybackEnabled",
        "EnhancedFolderAdvanceEnabled", "EnhancedFolderShowNameEnabled",
        "ShowEnhancedUpcomingInPlaylist", "ShowEnhancedNextFolderInPlaylist", "ResumePlayback",
        "ResumePromptStartSkipPercent", "ResumePromptEndSkipPercent", "AutoPlayOnOpen", "ConfirmClose",
        "PreventSleepDuringPlayback", "RememberMediaSettings", "RecentMediaRetentionDays",
        "RecentMediaFolderDepth", "PlaylistFolderDepth", "ShufflePlayback", "RepeatPlayback",
        "RepeatPlaylist", "HardwareDecoding", "Deinterlacing", "HdrMode", "BufferingEnabled",
        "KeepLibraryHardDrivesActive", "AudioNormalization", "AutoSwitchAudioDevice",
        "AdaptiveAudioModeEnabled", "PreferSdhSubtitles", "ShowScreenshotButton",
        "AdaptiveInterfaceScale", "AutoHideCursor", "CursorAutoHideDelayMilliseconds", "ShowOsd",
        "InterfaceLanguage", "DisableToolTips", "ShowChapterNameInSeekPreview",
        "TogglePlaybackOnSingleClick", "ToggleFullscreenOnDoubleClick", "DiscordActivityEnabled",
        "DiagnosticLoggingEnabled", "TopBarAutoHideDelayMilliseconds", "BottomBarAutoHideDelayMilliseconds",
        "PlaylistScrollSpeed", "AutoCompactMissingBottomBarItems", "VolumeControlStyle",
        "VolumePopupHideDelayMilliseconds", "VolumeIndicatorHideDelayMilliseconds",
        "HideInterfaceOnVideoStart", "ShowSynchronizationButton", "ShowShuffleButton", "ShowRepeatButton",
        "ShowSpeedButton", "ShowPlaylistButton", "ShowVideoPanButton", "ShowAdditionalMediaInformation",
        "StartVideoFullscreen", "VideoOutput", "CustomZoomPercent", "CustomAspectRatio",
        "ScreenshotFolderName", "ScreenshotFormat", "ScreenshotAffixMode", "ScreenshotAffixText",
        "ScreenshotSequentialNumbering", "CopyScreenshotsToClipboard", "MouseWheelTimelineEnabled",
        "MouseWheelVolumeEnabled", "CenterWheelVolumeEnabled", "CenterWheelTimelineEnabled",
        "MouseWheelAudioTracksEnabled", "MouseWheelSubtitleTracksEnabled", "IgnoreKeyboardVolumeButtons",
        "AudioOutputMode", "AudioTreatmentMode", "AudioPassthrough", "AudioExclusive",
        "DisableAudioByDefault", "AutoSelectPreferredAudio", "PreferredAudioProfile",
        "PreferredAudioTitlePriorities", "DefaultAudioDelayMilliseconds", "StartupTitleOverlayEnabled",
        "PreferOriginalTitleForStartup", "StartupTitlePosition", "StartupTitleDelayMilliseconds",
        "StartupTitleDurationMilliseconds", "StartupTitleFont", "StartupTitleFontSize",
        "StartupTitleTextColor", "StartupTitleBorderColor", "StartupTitleBorderSize", "StartupTitleShadow",
        "StartupTitleMarginX", "StartupTitleMarginY", "StartupTitleScaleWithWindow",
        "AutoSelectPreferredSubtitle", "AutoLoadExternalSubtitles", "PreferredSubtitleProfile",
        "PreferredSubtitleTitlePriorities", "DisableSubtitlesByDefault", "SubtitleEncoding",
        "SubtitleFont", "SubtitleFontSize", "SubtitleTextColor", "SubtitleBorderColor",
        "SubtitleBorderSize", "SubtitleShadow", "SubtitleForcePosition", "SubtitlePosition",
        "SubtitleMarginX", "SubtitleMarginY", "SubtitleScaleWithWindow"
    ];
    /// <summary>
    /// Resolved once when the type initializes, in the order of Fields, so export and import walk
    /// the properties in the same order.
    /// </summary>
    private static readonly PropertyInfo[] Properties = Fields.Select(name =>
        typeof(Models.PlayerSession).GetProperty(name)!).ToArray();
    /// <summary>
    /// Case-insensitive set of known shortcut ids, used to drop unknown keys both on export and on
    /// import.
    /// </summary>
    private static readonly HashSet<string> ShortcutIds = Models.ShortcutCatalog.Definitions
        .Select(definition => definition.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each reflected property is serialized with its declared type through the caller's options,
    /// so the converters in options decide its JSON shape, and Apply must receive compatible
    /// options to read it back.
    /// </summary>
    internal static JsonObject CreateExport(Models.PlayerSession session, JsonSerializerOptions options)
    {
        var settings = new JsonObject();
        foreach (var property in Properties)
            settings[property.Name] = JsonSerializer.SerializeToNode(property.GetValue(session),
                property.PropertyType, options);
        // Only entries whose id is in ShortcutIds are kept. A null shortcut map serializes to JSON
        // null, which ApplyShortcuts ignores because it isn't an object.
        settings["KeyboardShortcuts"] = JsonSerializer.SerializeToNode(
            session.KeyboardShortcuts?.Where(entry => ShortcutIds.Contains(entry.Key)).ToDictionary(
                entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase), options);
        // Built-in presets are left out; ApplyLayouts would reject them anyway.
        settings["BottomBarLayoutPresets"] = JsonSerializer.SerializeToNode(
            session.BottomBarLayoutPresets?.Where(preset => !preset.IsBuiltIn).ToArray(), options);
        settings["ActiveBottomBarLayoutPreset"] = session.ActiveBottomBarLayoutPreset;
        // The effective accent is written under the key that ReadAccent checks first.
        settings["Accent"] = session.Theme?.Effective.Accent;
        // Missing settings fall back to a new ChapterSkipSettings. Null flags become false, except
        // DetectByChapters, which becomes true. Names keep only intro, recap and credits rules
        // whose normalized name has 1 to 120 characters.
        var skipSettings = session.ChapterSkip ?? new Models.ChapterSkipSettings();
        PortableSkipper skipper = new(skipSettings.DetectByAudio ?? false,
            skipSettings.DetectByChapters ?? true, skipSettings.Global?.SkipIntro ?? false,
            skipSettings.Global?.SkipRecap ?? false, skipSettings.Global?.SkipCredits ?? false,
            skipSettings.EffectiveNames(null).Values.Where(IsSharedChapterName).ToArray());
        settings["Skipper"] = JsonSerializer.SerializeToNode(skipper, options);
        return new JsonObject
        {
            ["Format"] = Format,
            ["Version"] = FormatVersion,
            ["Settings"] = settings
        };
    }

    /// <summary>
    /// The reverse of CreateExport: reads a document of this format into destination and returns
    /// how many settings were applied. A document of another format, of a newer version or larger
    /// than the limit applies nothing. A value that fails to read or is not usable is skipped.
    /// </summary>
    internal static int Apply(string json, Models.PlayerSession destination, JsonSerializerOptions options)
    {
        // Counts bytes, not characters: 12 million characters that each take three UTF-8 bytes
        // make 36,000,000 bytes and are refused, while 30 million ASCII characters pass.
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes)
            return 0;
        // Malformed JSON makes Parse throw JsonException, which Apply doesn't catch, so the caller
        // receives it.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // If any envelope check fails, Apply returns 0 before it writes anything to destination.
        if (!TryString(root, "Format", out var format) || format != Format ||
            !root.TryGetProperty("Version", out var version) || !version.TryGetInt32(out var number) ||
            number > FormatVersion || !TryObject(root, "Settings", out var values))
            return 0;
        var applied = 0;
        foreach (var property in Properties)
        {
            // A missing key or an explicit null leaves the destination's current value unchanged.
            if (!values.TryGetProperty(property.Name, out var item) || item.ValueKind == JsonValueKind.Null)
                continue;
            try
            {
                // A JSON value that doesn't fit the declared type throws JsonException. The empty
                // catch below skips only that property, and the loop goes on to the rest.
                var value = item.Deserialize(property.PropertyType, options);
                // IsUsable rejects null, strings longer than 4096 characters, string lists over
                // 256 entries or with null or long items, and non-finite doubles.
                if (!IsUsable(value))
                    continue;
                property.SetValue(destination, value);
                applied++;
            }
            catch (JsonException)
            {
            }
        }
        // Each helper returns its own count, so one document can add many entries to applied.
        applied += ApplyShortcuts(values, destination);
        applied += ApplyLayouts(values, destination, options);
        if (ReadAccent(values) is { } accent)
        {
            // The accent is applied to the existing theme, or to a new ThemeSettings when the
            // destination has none.
            destination.Theme = (destination.Theme ?? new Models.ThemeSettings()).WithAccent(accent);
            applied++;
        }
        if (ReadSkipper(values, options) is { } skipper)
        {
            ApplySkipper(destination, skipper);
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// Merges imported shortcuts into a case-insensitive copy of the current map. Unknown ids and
    /// non-string values are ignored, and the destination map is replaced only when at least one
    /// entry was accepted.
    /// </summary>
    private static int ApplyShortcuts(JsonElement values, Models.PlayerSession destination)
    {
        if (!values.TryGetProperty("KeyboardShortcuts", out var shortcuts) ||
            shortcuts.ValueKind != JsonValueKind.Object)
            return 0;
        var merged = new Dictionary<string, string>(destination.KeyboardShortcuts
            ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        var applied = 0;
        foreach (var property in shortcuts.EnumerateObject())
            if (ShortcutIds.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.String)
            {
                var value = property.Value.GetString()!;
                // A value is accepted if it has at most 128 characters before trimming and is
                // blank or decodes through ShortcutCatalog.TryDecode. A blank value is stored as
                // the empty string after Trim.
                if (value.Length <= 128 && (string.IsNullOrWhiteSpace(value) ||
                    Models.ShortcutCatalog.TryDecode(value, out _, out _)))
                {
                    // Because of the case-insensitive comparer, an existing entry keeps its stored
                    // key casing and only its value changes: importing "play" over an existing
                    // "Play" updates the value under "Play".
                    merged[property.Name] = value.Trim();
                    applied++;
                }
            }
        if (applied > 0)
            destination.KeyboardShortcuts = merged;
        return applied;
    }

    /// <summary>
    /// Merges imported user presets into a copy of the current list by case-insensitive name, then
    /// sets the active preset if it names a preset in that list.
    /// </summary>
    private static int ApplyLayouts(JsonElement values, Models.PlayerSession destination,
        JsonSerializerOptions options)
    {
        var layouts = (destination.BottomBarLayoutPresets ?? []).ToList();
        var applied = 0;
        // An array of more than 128 elements is ignored entirely. Each element is handled on its
        // own, so one bad element doesn't stop the others.
        if (values.TryGetProperty("BottomBarLayoutPresets", out var imported) &&
            imported.ValueKind == JsonValueKind.Array && imported.GetArrayLength() <= 128)
            foreach (var element in imported.EnumerateArray())
            {
                try
                {
                    if (!TryString(element, "Name", out var name) || string.IsNullOrWhiteSpace(name) ||
                        name.Length > 512 || ReadBoolean(element, "IsBuiltIn") == true)
                        continue;
                    var index = layouts.FindIndex(local => string.Equals(local.Name, name,
                        StringComparison.OrdinalIgnoreCase));
                    // A local built-in preset with the same name is never overwritten.
                    if (index >= 0 && layouts[index].IsBuiltIn)
                        continue;
                    // For an existing preset, the imported non-null properties are laid over its
                    // serialized form, so fields missing from the import keep their local values.
                    // A new preset starts from an empty object.
                    var node = index < 0 ? new JsonObject()
                        : JsonSerializer.SerializeToNode(layouts[index], options)!.AsObject();
                    foreach (var property in element.EnumerateObject())
                        if (property.Value.ValueKind != JsonValueKind.Null)
                            node[property.Name] = JsonNode.Parse(property.Value.GetRawText());
                    var layout = JsonSerializer.Deserialize<Models.BottomBarLayoutPresetData>(node, options);
                    // The merged result is checked as a whole: a name of 1 to 512 characters that
                    // isn't blank, all three item lists present and usable, and at most 64
                    // horizontal positions, each finite.
                    if (layout is null || layout.IsBuiltIn || layout.Name?.Length is not (> 0 and <= 512)
                        || layout.LeftItems is null || layout.CenterItems is null
                        || layout.RightItems is null || layout.HorizontalPositions is null
                        || string.IsNullOrWhiteSpace(layout.Name) || !IsUsable(layout.LeftItems)
                        || !IsUsable(layout.CenterItems) || !IsUsable(layout.RightItems)
                        || layout.HorizontalPositions.Count > 64
                        || !layout.HorizontalPositions.Values.All(double.IsFinite))
                        continue;
                    // An existing preset is replaced in place. A new one is appended only while
                    // the list holds fewer than 128 presets; otherwise it is skipped and not
                    // counted.
                    if (index >= 0)
                        layouts[index] = layout;
                    else if (layouts.Count < 128)
                        layouts.Add(layout);
                    else
                        continue;
                    applied++;
                }
                catch (JsonException)
                {
                }
            }
        if (applied > 0)
            destination.BottomBarLayoutPresets = layouts;
        // The active name is accepted if it matches any preset in the merged list, built-ins
        // included, even when no layout was imported. It is stored with the imported casing.
        if (TryString(values, "ActiveBottomBarLayoutPreset", out var active) &&
            layouts.Any(layout => string.Equals(layout.Name, active, StringComparison.OrdinalIgnoreCase)))
        {
            destination.ActiveBottomBarLayoutPreset = active;
            applied++;
        }
        return applied;
    }

    /// <summary>
    /// "#1a2B3c" passes. "#12345" (too short) and "123456#" (no leading '#') fail.
    /// </summary>
    internal static bool IsAccent(string? value) => value is { Length: 7 } && value[0] == '#' &&
        value.Skip(1).All(char.IsAsciiHexDigit);

    /// <summary>
    /// Checks the sources in order and returns the first valid accent: Accent, then LiteAccent,
    /// then Theme.Effective.Accent, then an accent derived from Theme.Selected.
    /// </summary>
    private static string? ReadAccent(JsonElement values)
    {
        if ((TryString(values, "Accent", out var accent) || TryString(values, "LiteAccent", out accent))
            && IsAccent(accent)) return accent;
        if (!TryObject(values, "Theme", out var theme)) return null;
        if (TryObject(theme, "Effective", out var effective) && TryString(effective,
            "Accent", out accent) && IsAccent(accent)) return accent;
        if (!theme.TryGetProperty("Selected", out var selected) ||
            selected.ValueKind != JsonValueKind.Number || !selected.TryGetInt32(out var preset))
            return null;
        // Selected must be a JSON number that fits in an Int32. Values outside 0 to 4 give no
        // accent.
        var name = preset switch { 0 => "Dark", 1 => "Oled", 2 => "Light", 3 => "HighContrast",
            4 => "Custom", _ => null };
        if (name is null) return null;
        // A Custom accent is read only when the selected preset is 4.
        if (preset == 4 && TryObject(theme, "Custom", out var custom) &&
            TryString(custom, "Accent", out accent) && IsAccent(accent)) return accent;
        // Overrides are keyed by the preset name from the switch above, for example "Oled" when
        // Selected is 1.
        if (TryObject(theme, "PresetAccentOverrides", out var local) &&
            TryString(local, name, out accent) && IsAccent(accent)) return accent;
        // Fixed fallback accents per preset. Custom (4) without a valid accent of its own gets
        // null here.
        return preset switch { 2 => "#B93D0B", 3 => "#FFD34E", 0 or 1 => "#FF7A45", _ => null };
    }

    /// <summary>
    /// Reads either the flat Skipper or LiteSkipper shape or the nested ChapterSkip shape, where
    /// the skip flags and names sit under Global.
    /// </summary>
    private static PortableSkipper? ReadSkipper(JsonElement values, JsonSerializerOptions options)
    {
        JsonElement skip, adjust;
        bool legacy;
        if (TryObject(values, "Skipper", out skip) || TryObject(values, "LiteSkipper", out skip))
        {
            adjust = skip;
            legacy = false;
        }
        else if (TryObject(values, "ChapterSkip", out skip))
        {
            // If Global is missing, adjust stays default and not an Object, so the readers below
            // return null for it.
            TryObject(skip, "Global", out adjust);
            legacy = true;
        }
        else return null;
        // The flag keys differ between the two shapes: DetectByAudio and DetectAudio,
        // DetectByChapters and DetectChapters.
        var audio = ReadBoolean(skip, legacy ? "DetectByAudio" : "DetectAudio");
        var chapters = ReadBoolean(skip, legacy ? "DetectByChapters" : "DetectChapters");
        var intro = ReadBoolean(adjust, "SkipIntro");
        var recap = ReadBoolean(adjust, "SkipRecap");
        var credits = ReadBoolean(adjust, "SkipCredits");
        var names = ReadArray<Models.ChapterSkipName>(adjust, "Names", options);
        // A non-empty list with no intro, recap or credits rule counts as absent. An empty list
        // stays empty, and ApplySkipper then drops every imported rule that isn't protected.
        if (names is { Count: > 0 } && !names.Any(IsSharedChapterName)) names = null;
        var removed = legacy ? ReadArray<string>(adjust, "RemovedNames", options) : null;
        if (legacy && (names is not null || removed is not null))
        {
            // In the nested shape, the list is rebuilt from the shared defaults: entries in
            // RemovedNames are dropped, then the shared imported Names overlay the defaults by
            // normalized name.
            var effective = Models.ChapterSkipVocabulary.Defaults.Where(IsSharedChapterName)
                .ToDictionary(name => name.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var name in removed ?? [])
                effective.Remove(Models.ChapterSkipProfile.NormalizeName(name));
            foreach (var name in (names ?? []).Where(IsSharedChapterName))
                effective[Models.ChapterSkipProfile.NormalizeName(name.Name)] = name;
            names = effective.Values.ToList();
        }
        // Returns null when no flag and no names were readable. Otherwise names are filtered,
        // normalized and de-duplicated case-insensitively, and the last rule for each name wins.
        return audio is null && chapters is null && intro is null && recap is null && credits is null
            && names is null ? null : new PortableSkipper(audio, chapters, intro, recap, credits,
            names?.Where(IsSharedChapterName)
                .Select(name => name with { Name = Models.ChapterSkipProfile.NormalizeName(name.Name) })
                .GroupBy(name => name.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last()).ToArray());
    }

    /// <summary>
    /// Merges an imported skipper into the target's global chapter-skip profile, without touching
    /// protected-scene rules.
    /// </summary>
    private static void ApplySkipper(Models.PlayerSession target, PortableSkipper source)
    {
        var settings = target.ChapterSkip ?? new Models.ChapterSkipSettings();
        var global = settings.Global ?? new Models.ChapterSkipProfile();
        var names = global.Names;
        var removed = global.RemovedNames;
        if (source.Names is not null)
        {
            // Protected names come from both the current effective rules and the vocabulary
            // defaults.
            var protectedRules = settings.EffectiveNames(null).Values
                .Concat(Models.ChapterSkipVocabulary.Defaults)
                .Where(name => name.Kind == Models.ChapterSkipKind.ProtectedScene)
                .Select(rule => rule.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Imported rules that reuse a protected name are dropped.
            var portable = source.Names.Where(rule => !protectedRules.Contains(rule.Name)).ToArray();
            var retained = portable.Select(rule => rule.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The new list is the imported rules plus the local protected-scene rules. Any other
            // local rule is replaced.
            names = portable.Concat(global.Names?.Where(name =>
                name.Kind == Models.ChapterSkipKind.ProtectedScene) ?? []).ToList();
            // Previously removed protected names stay removed. Every default that is neither
            // protected nor imported is added to the removed list; for example, if the defaults
            // hold unprotected A and B and the import carries only A, B is marked removed.
            removed = (global.RemovedNames ?? []).Where(protectedRules.Contains).Concat(
                Models.ChapterSkipVocabulary.Defaults.Where(rule =>
                    !protectedRules.Contains(rule.Name) && !retained.Contains(rule.Name))
                .Select(rule => rule.Name)).ToList();
        }
        // A null imported flag keeps the current value. Names and RemovedNames change only when
        // the import carried names.
        target.ChapterSkip = settings with
        {
            DetectByAudio = source.DetectAudio ?? settings.DetectByAudio,
            DetectByChapters = source.DetectChapters ?? settings.DetectByChapters,
            Global = global with
            {
                SkipIntro = source.SkipIntro ?? global.SkipIntro,
                SkipRecap = source.SkipRecap ?? global.SkipRecap,
                SkipCredits = source.SkipCredits ?? global.SkipCredits,
                Names = names,
                RemovedNames = removed
            }
        };
    }

    /// <summary>
    /// True only for intro, recap or credits rules whose normalized name has 1 to 120 characters.
    /// </summary>
    private static bool IsSharedChapterName(Models.ChapterSkipName? name) =>
        name is { Kind: Models.ChapterSkipKind.Intro or Models.ChapterSkipKind.Recap
            or Models.ChapterSkipKind.Credits } && Models.ChapterSkipProfile.NormalizeName(
            name.Name).Length is > 0 and <= 120;

    /// <summary>
    /// A null member means the value was absent from the import and leaves the target's setting
    /// unchanged.
    /// </summary>
    private sealed record PortableSkipper(bool? DetectAudio, bool? DetectChapters, bool? SkipIntro,
        bool? SkipRecap, bool? SkipCredits, IReadOnlyList<Models.ChapterSkipName>? Names);

    /// <summary>
    /// Returns null when the key is missing or isn't an array, when the array has more than 256
    /// elements, or when deserialization throws JsonException.
    /// </summary>
    private static List<T>? ReadArray<T>(JsonElement root, string key, JsonSerializerOptions options)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out var item)
            || item.ValueKind != JsonValueKind.Array || item.GetArrayLength() > 256) return null;
        try { return JsonSerializer.Deserialize<List<T>>(item, options); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Also returns false when root itself isn't an object; value is then default.
    /// </summary>
    private static bool TryObject(JsonElement root, string key, out JsonElement value)
    {
        value = default;
        return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out value)
            && value.ValueKind == JsonValueKind.Object;
    }

    /// <summary>
    /// On failure, text is empty, so callers must check the return value.
    /// </summary>
    private static bool TryString(JsonElement root, string key, out string text)
    {
        text = string.Empty;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out var item)
            || item.ValueKind != JsonValueKind.String) return false;
        text = item.GetString()!;
        return true;
    }

    /// <summary>
    /// Only JSON true or false are read. A string such as "true" gives null.
    /// </summary>
    private static bool? ReadBoolean(JsonElement root, string key)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out var item)
            || item.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null;
        return item.GetBoolean();
    }

    private static bool IsUsable(object? value) => value switch
    {
        null => false,
        string text => text.Length <= 4096,
        List<string> list => list.Count <= 256 && list.All(text => text is not null && text.Length <= 512),
        double number => double.IsFinite(number),
        _ => true
    };
}
