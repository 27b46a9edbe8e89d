/*
 * Records one journaled operation immutably, storing its before, after and resource states as JSON
 * text that the typed helpers deserialize on demand.
 */
using System;
using System.Text.Json;

namespace FusePlayer.Services
{
    internal sealed record QuabenorJournalEntry(
        string Id,
        string Type,
        string Description,
        string EntityId,
        string BeforeJson,
        string AfterJson,
        string ResourcesJson,
        string BackupId,
        QuabenorOperationState State,
        bool Undoable,
        DateTime CreatedUtc,
        DateTime UpdatedUtc,
        string Error)
    {
        /// <summary>
        /// Each call parses the JSON again; a JSON null still yields null despite the ! operator.
        /// </summary>
        public T Before<T>() => JsonSerializer.Deserialize<T>(BeforeJson)!;
        public T After<T>() => JsonSerializer.Deserialize<T>(AfterJson)!;
        public T Resources<T>() => JsonSerializer.Deserialize<T>(ResourcesJson)!;
    }
}
