/*
 * Holds the outcome of running SQL: one or more row sets, with messages, duration and affected-row
 * count, plus a record of one execution for history.
 */
using System.Data;

namespace PostgreSqlStudio.Models;

public sealed class QueryResultSet
{
    public required string Title { get; init; }

    public required DataView Rows { get; init; }

    public int RowCount { get; init; }

    public bool IsTruncated { get; init; }

    /// <summary>
    /// N0 adds group separators according to the current culture and drops decimals, so a RowCount
    /// of 12345 reads "12,345 Zeilen" under an English culture.
    /// </summary>
    public string Summary => IsTruncated
        ? $"{RowCount:N0} Zeilen (Anzeige begrenzt)"
        : $"{RowCount:N0} Zeilen";
}

public sealed class QueryExecutionResult
{
    public List<QueryResultSet> ResultSets { get; } = [];

    public List<string> Messages { get; } = [];

    public TimeSpan Duration { get; set; }

    public int RecordsAffected { get; set; }

    public bool WasTruncated { get; set; }
}

public sealed class QueryHistoryEntry
{
    public string ProfileName { get; set; } = string.Empty;

    public string Database { get; set; } = string.Empty;

    public string Sql { get; set; } = string.Empty;

    public DateTimeOffset ExecutedAt { get; set; }

    public long DurationMilliseconds { get; set; }

    public bool Successful { get; set; }

    public string? Error { get; set; }
}
