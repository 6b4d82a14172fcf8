using System.Data;

namespace PostgreSqlStudio.Models;

/// <summary>
/// Eine Tabelle, die direkt in einem DataGrid bearbeitet werden kann.
///
/// Ohne Primärschlüssel sind UPDATE und DELETE gesperrt.
/// </summary>
public sealed class EditableTableData
{
    public required string SchemaName { get; init; }
    public required string TableName { get; init; }
    public required DataTable Table { get; init; }
    public required IReadOnlyList<string> PrimaryKeyColumns { get; init; }
    public required IReadOnlyList<string> GeneratedColumns { get; init; }
    public required IReadOnlyList<string> DefaultedColumns { get; init; }
    public bool IsTruncated { get; init; }
    public bool CanUpdateOrDelete => PrimaryKeyColumns.Count > 0;
}

public sealed class SaveTableResult
{
    public int Inserted { get; init; }
    public int Updated { get; init; }
    public int Deleted { get; init; }
    public int Total => Inserted + Updated + Deleted;
}
