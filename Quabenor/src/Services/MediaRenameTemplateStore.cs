/*
 * Stores named rename patterns in the catalog database's rename_templates table. Load reads every
 * row, sorted by name without regard to case. Save trims and checks the name, validates the
 * pattern, then inserts or updates the row by id and stamps it with the current UTC ticks. Delete
 * removes a row by id. Each call opens and disposes its own connection, so calls share no state.
 */
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

internal sealed record MediaRenameTemplate(
    string Id,
    string Name,
    string Pattern);

internal static class MediaRenameTemplateStore
{
    internal static IReadOnlyList<MediaRenameTemplate> Load()
    {
        using SqliteConnection connection =
            QuabenorCatalogDatabase.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT template_id,name,pattern FROM rename_templates\n" +
            "ORDER BY name COLLATE NOCASE;";
        using SqliteDataReader reader = command.ExecuteReader();
        var templates = new List<MediaRenameTemplate>();
        while (reader.Read())
        {
            templates.Add(new MediaRenameTemplate(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2)));
        }

        return templates;
    }

    internal static MediaRenameTemplate Save(
        string? id,
        string name,
        string pattern)
    {
        name = name.Trim();
        // The check runs after trimming, so a name of only spaces becomes empty and is rejected,
        // as is an 81-character name.
        if (name.Length is < 1 or > 80)
        {
            throw new ArgumentException(
                "Le nom doit contenir de 1 à 80 caractères.");
        }

        // A non-null result is the validation error message, and it is thrown unchanged.
        string? validationError =
            MediaRenameService.ValidateTemplate(pattern);
        if (validationError is not null)
        {
            throw new ArgumentException(validationError);
        }

        // A null or blank id gets a new GUID in "N" form (32 hex digits, no hyphens), so the row
        // is inserted; any other id updates its existing row through the ON CONFLICT clause.
        id = string.IsNullOrWhiteSpace(id)
            ? Guid.NewGuid().ToString("N")
            : id;
        using SqliteConnection connection =
            QuabenorCatalogDatabase.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "INSERT INTO rename_templates(template_id,name,pattern,updated_ticks)\n" +
            "VALUES($id,$name,$pattern,$ticks)\n" +
            "ON CONFLICT(template_id) DO UPDATE SET name=excluded.name,\n" +
            "    pattern=excluded.pattern,updated_ticks=excluded.updated_ticks;";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$pattern", pattern);
        command.Parameters.AddWithValue(
            "$ticks",
            DateTime.UtcNow.Ticks);
        // Code 19 is SQLite's constraint-violation code; the upsert absorbs id conflicts, so other
        // constraint failures end up here.
        try
        {
            command.ExecuteNonQuery();
        }
        catch (SqliteException exception)
            when (exception.SqliteErrorCode == 19)
        {
            throw new InvalidOperationException(
                "Un modèle portant déjà ce nom existe.",
                exception);
        }

        // The returned record carries any generated id back to the caller.
        return new MediaRenameTemplate(id, name, pattern);
    }

    internal static void Delete(string id)
    {
        using SqliteConnection connection =
            QuabenorCatalogDatabase.OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText =
            "DELETE FROM rename_templates WHERE template_id=$id;";
        command.Parameters.AddWithValue("$id", id);
        // The affected-row count is ignored, so deleting an unknown id does nothing and does not
        // throw.
        command.ExecuteNonQuery();
    }
}
