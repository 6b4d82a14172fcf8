/*
 * Immutable records for structure comparison: keyed items, and differences carrying a status and
 * both definitions.
 */
namespace PostgreSqlStudio.Models;

public sealed record StructureItem(
    string Key,
    string ObjectType,
    string Definition);

public sealed record StructureDifference(
    string ObjectType,
    string ObjectName,
    string Status,
    string LeftDefinition,
    string RightDefinition);
