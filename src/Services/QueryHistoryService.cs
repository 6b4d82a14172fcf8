/*
 * Keeps a newest-first history of executed queries in history.json, using the same JSON options as
 * the profile store.
 */
using System.Text.Json;
using PostgreSqlStudio.Models;

namespace PostgreSqlStudio.Services;

/// <summary>
/// Speichert die zuletzt ausgeführten Abfragen, die neueste zuerst.
/// </summary>
public sealed class QueryHistoryService
{
    internal const int MaximumEntries = 200;

    private static string FileName => Path.Combine(AppPaths.DataDirectory, "history.json");

    public async Task<List<QueryHistoryEntry>> LoadAsync()
    {
        if (!File.Exists(FileName))
        {
            return [];
        }

        await using var stream = File.OpenRead(FileName);
        return await JsonSerializer.DeserializeAsync<List<QueryHistoryEntry>>(stream, ConnectionProfileStore.JsonOptions) ?? [];
    }

    public async Task AddAsync(QueryHistoryEntry entry)
    {
        // Each add rereads the whole file rather than keeping a list in memory.
        var entries = await LoadAsync();
        entries.Insert(0, entry);
        if (entries.Count > MaximumEntries)
        {
            // Cuts the list to MaximumEntries, so with 200 entries stored, adding one drops the
            // oldest, now at index 200.
            entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries);
        }

        AppPaths.EnsureCreated();
        // The truncating rewrite replaces the whole file with the trimmed list.
        await using var stream = File.Create(FileName);
        await JsonSerializer.SerializeAsync(stream, entries, ConnectionProfileStore.JsonOptions);
    }
}
