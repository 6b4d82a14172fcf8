/*
 * Builds SQL script templates (SELECT, INSERT, UPDATE, DELETE, DROP) for a table node of the
 * object tree without running anything. Generate picks a builder by kind. Each builder qualifies
 * the name through GetQualifiedName, which validates the node, and reads the column nodes from the
 * table's children. Values are left as NULL placeholders with type hints. UPDATE and DELETE get a
 * WHERE clause built from the key columns.
 */
using System.Text;
using PostgreSqlStudio.Models;

namespace PostgreSqlStudio.Services;

public static class TableSqlScriptGenerator
{
    public static string Generate(DatabaseObjectNode table, TableSqlScriptKind kind)
    {
        // An undefined kind value throws ArgumentOutOfRangeException. Every builder calls
        // GetQualifiedName, so a node that is not a table, or lacks a schema or name, throws
        // ArgumentException.
        return kind switch
        {
            TableSqlScriptKind.Select => GenerateSelect(table),
            TableSqlScriptKind.Insert => GenerateInsert(table),
            TableSqlScriptKind.Update => GenerateUpdate(table),
            TableSqlScriptKind.Delete => GenerateDelete(table),
            TableSqlScriptKind.Drop => GenerateDrop(table),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    public static string GetQualifiedName(DatabaseObjectNode table)
    {
        EnsureTable(table);
        // The null-forgiving operator relies on EnsureTable having rejected a blank schema.
        // Example: schema public and table my"tab give "public"."my""tab".
        return QuoteIdentifier(table.SchemaName!) + "." + QuoteIdentifier(table.ObjectName);
    }

    private static string GenerateSelect(DatabaseObjectNode table)
    {
        var qualified = GetQualifiedName(table);
        var columns = GetColumns(table);
        // A table without column children falls back to SELECT *.
        var columnList = columns.Count == 0
            ? "    *"
            : string.Join(",\n", columns.Select(column => "    " + QuoteIdentifier(column.Name)));

        return $"SELECT\n{columnList}\nFROM {qualified}\nLIMIT 100;";
    }

    private static string GenerateInsert(DatabaseObjectNode table)
    {
        var qualified = GetQualifiedName(table);
        // Generated columns are left out. If no columns remain, the template uses DEFAULT VALUES.
        var columns = GetColumns(table).Where(column => !column.IsGenerated).ToList();
        if (columns.Count == 0)
        {
            return $"INSERT INTO {qualified}\nDEFAULT VALUES;";
        }

        var columnList = string.Join(",\n", columns.Select(column => "    " + QuoteIdentifier(column.Name)));
        // Each value gets a comma except the last, placed before the trailing line comment.
        // Columns id (integer) and name (text) give the lines NULL,  -- "id" (integer) and NULL
        // -- "name" (text).
        var valueList = string.Join("\n", columns.Select((column, index) =>
            $"    NULL{(index < columns.Count - 1 ? "," : string.Empty)}  -- {QuoteIdentifier(column.Name)} ({column.DataType ?? "Datentyp unbekannt"})"));

        return $"""
-- NULL-Werte durch die einzufügenden Werte ersetzen.
INSERT INTO {qualified} (
{columnList}
)
VALUES (
{valueList}
);
""";
    }

    private static string GenerateUpdate(DatabaseObjectNode table)
    {
        var qualified = GetQualifiedName(table);
        var columns = GetColumns(table);
        // Key columns are kept out of SET. If that leaves nothing, for example when all columns
        // are keys, it falls back to every non-generated column, keys included.
        var assignments = columns.Where(column => !column.IsGenerated && !column.IsPrimaryKey).ToList();
        if (assignments.Count == 0)
        {
            assignments = columns.Where(column => !column.IsGenerated).ToList();
        }

        var assignmentList = assignments.Count == 0
            ? "    -- Keine änderbare Spalte erkannt"
            : string.Join("\n", assignments.Select((column, index) =>
                $"    {QuoteIdentifier(column.Name)} = NULL{(index < assignments.Count - 1 ? "," : string.Empty)}  -- {column.DataType ?? "Datentyp unbekannt"}"));

        // The WHERE clause uses the full column list, so key columns still appear there even when
        // they were excluded from SET.
        var whereClause = BuildSafeWhereClause(columns);
        return $"""
-- Werte und WHERE-Bedingung vor dem Ausführen prüfen.
UPDATE {qualified}
SET
{assignmentList}
{whereClause}
;
""";
    }

    private static string GenerateDelete(DatabaseObjectNode table)
    {
        var columns = GetColumns(table);
        var whereClause = BuildSafeWhereClause(columns);
        return $"""
-- WHERE-Bedingung vor dem Ausführen prüfen.
DELETE FROM {GetQualifiedName(table)}
{whereClause}
;
""";
    }

    private static string GenerateDrop(DatabaseObjectNode table)
    {
        return $"""
-- ACHTUNG: Die Tabelle und ihre Daten werden gelöscht.
DROP TABLE {GetQualifiedName(table)};
""";
    }

    private static string BuildSafeWhereClause(IReadOnlyList<DatabaseObjectNode> columns)
    {
        // Without key columns the clause is WHERE FALSE, so an unedited UPDATE or DELETE matches
        // no rows.
        var primary = columns.Where(column => column.IsPrimaryKey).ToList();
        if (primary.Count == 0)
        {
            return "WHERE FALSE  -- TODO: Eindeutige Bedingung ergänzen";
        }

        var condition = new StringBuilder("WHERE\n");
        for (var index = 0; index < primary.Count; index++)
        {
            var column = primary[index];
            // Example with keys a and b: the first line ends with AND before its line comment, and
            // the second line ends with the comment only. Because the last line ends in a line
            // comment, the callers put the semicolon on its own line.
            condition.Append("    ")
                .Append(QuoteIdentifier(column.Name))
                .Append(" IS NOT DISTINCT FROM NULL")
                .Append(index < primary.Count - 1 ? " AND" : string.Empty)
                .Append("  -- Schlüsselwert einsetzen");
            if (index < primary.Count - 1)
            {
                condition.AppendLine();
            }
        }

        return condition.ToString();
    }

    private static IReadOnlyList<DatabaseObjectNode> GetColumns(DatabaseObjectNode table)
    {
        // Only direct children of kind Column are taken, in their existing order.
        return table.Children.Where(child => child.Kind == DatabaseObjectKind.Column).ToList();
    }

    private static void EnsureTable(DatabaseObjectNode table)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (!table.IsTable || string.IsNullOrWhiteSpace(table.SchemaName) || string.IsNullOrWhiteSpace(table.ObjectName))
        {
            throw new ArgumentException("Für SQL-Skripte muss eine Tabelle mit Schema und Namen ausgewählt sein.", nameof(table));
        }
    }

    internal static string QuoteIdentifier(string identifier)
    {
        // Embedded double quotes are doubled and the whole identifier is wrapped in quotes. Every
        // name is therefore quoted, which keeps its exact case.
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
