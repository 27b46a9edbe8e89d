/*
 * Translates French status and error strings from background tasks into localized, key-based
 * strings. Each template becomes an anchored regex in which {n} captures a number that may contain
 * grouping separators and {text} captures free text. Translate tries a table in order and stops at
 * the first matching entry. The first capture can pass through that entry's converter, and every
 * other capture is reduced to its digits and parsed as a long. The values then go to
 * LocalizationService.FormatKey. TryStage returns null when nothing matches, while Error falls
 * back to a plain lookup of the whole string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FusePlayer.Services;
namespace FusePlayer;
internal static class BackgroundTaskGeneratedCopy
{
	const string Count = "[0-9][0-9,. \u00A0\u202F]*";
	/// <summary>
	/// For example, "Copie et vérification : {n} / {n}" matches "Copie et vérification : 1 200 / 3
	/// 400" and captures "1 200" and "3 400".
	/// </summary>
	static Regex Pattern(string template) =>
	new("^" + Regex.Escape(template).Replace(Regex.Escape("{n}"), "([0-9][0-9,. \u00A0\u202F]*)", StringComparison.Ordinal).Replace(Regex.Escape("{text}"), "(.+?)", StringComparison.Ordinal) + "$", RegexOptions.CultureInvariant);
	/// <summary>
	/// "Synchronisation — X" becomes SyncTarget formatted with X. Exact "Synchronisation" becomes
	/// the Syncing stage key, and any other step is looked up as is.
	/// </summary>
	static string SyncStep(string text) => text.StartsWith("Synchronisation — ", StringComparison.Ordinal)
	? LocalizationService.FormatKey("Settings.Tasks.SyncTarget", text["Synchronisation — ".Length..])
	: text == "Synchronisation" ? LocalizationService.GetKey("Settings.Tasks.Stage.Syncing") : LocalizationService.Get(text);
	/// <summary>
	/// A null converter means the first capture is parsed as a number like the rest.
	/// </summary>
	static readonly (Regex Pattern, string Key, Func<string, string> Convert)[] Stages = new[]
	{
		(Pattern("Terminée — {n} synchronisées · {n} déjà prêtes · {n} indisponibles à la source · {n} erreurs"), "Settings.Tasks.Stage.SyncFinished", (Func<string, string>)null),
		(Pattern("{text} · {n} réussies · {n} indisponibles à la source · {n} erreurs · {n} restantes"), "Settings.Tasks.Stage.SyncProgress", (Func<string, string>)SyncStep),
		(Pattern("Réessai {n}/2 — attente temporaire de la source"), "Settings.Tasks.Stage.SourceRetry", (Func<string, string>)null),
		(Pattern("{n} candidats · {n} correspondances · {n} ambiguës · {n} non retrouvés"), "Settings.Tasks.Stage.FileMatches", (Func<string, string>)null),
		(Pattern("Recherche des fichiers — {text} · {n} candidats"), "Settings.Tasks.Stage.FileSearch", (Func<string, string>)(value => value)),
		(Pattern("Copie et vérification : {n} / {n}"), "Settings.Tasks.Stage.CopyProgress", (Func<string, string>)null),
		(Pattern("{n} fichiers vérifiés; base SQL copiée de façon cohérente."), "Settings.Tasks.Stage.StorageVerified", (Func<string, string>)null)
	};
	static readonly (Regex Pattern, string Key, Func<string, string> Convert)[] Errors = new[]
	{
		(Pattern("{n} élément(s) nécessitent une nouvelle tentative."), "Settings.Tasks.SyncRetryItems", (Func<string, string>)null),
		(Pattern("Terminée avec {n} erreur(s) et {n} fiche(s) sans donnée supplémentaire disponible."), "Settings.Tasks.SyncWithErrors", (Func<string, string>)null)
	};
	internal static string TryStage(string source) => Translate(source, Stages);
	internal static string Error(string source) => Translate(source, Errors) ?? LocalizationService.Get(source);
	static string Translate(string source, (Regex Pattern, string Key, Func<string, string> Convert)[] patterns)
	{
		// For null or empty input Translate returns null, so Error passes that input to
		// LocalizationService.Get.
		if (string.IsNullOrEmpty(source)) return null;
		foreach (var pattern in patterns)
		{
			var match = pattern.Pattern.Match(source);
			if (!match.Success) continue;
			// Group 0 is the whole match, so there is one value per placeholder.
			var values = new object[match.Groups.Count - 1];
			for (var i = 0; i < values.Length; i++)
			{
				var value = match.Groups[i + 1].Value;
				// Only the first capture can be converted. FileSearch passes its text through
				// unchanged.
				if (i == 0 && pattern.Convert != null) values[i] = pattern.Convert(value);
				else if (long.TryParse(new string(value.Where(char.IsAsciiDigit).ToArray()), NumberStyles.None, CultureInfo.InvariantCulture, out var number)) values[i] = number;
				else return null;
			}
			return LocalizationService.FormatKey(pattern.Key, values);
		}
		return null;
	}
}
