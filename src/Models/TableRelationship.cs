/*
 * Immutable constraint link between two tables. Column lists are single strings, and the qualified
 * names join schema and table with an unquoted dot.
 */
namespace PostgreSqlStudio.Models;

public sealed record TableRelationship(
    string ConstraintName,
    string FromSchema,
    string FromTable,
    string FromColumns,
    string ToSchema,
    string ToTable,
    string ToColumns)
{
    public string FromQualifiedName => FromSchema + "." + FromTable;
    public string ToQualifiedName => ToSchema + "." + ToTable;
}
