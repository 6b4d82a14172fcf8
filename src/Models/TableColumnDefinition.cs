/*
 * Mutable column settings that default to a nullable text column with no default value, no key and
 * no identity.
 */
namespace PostgreSqlStudio.Models;

public sealed class TableColumnDefinition
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DataType { get; set; } = "text";
    public bool IsNullable { get; set; } = true;
    public string DefaultValue { get; set; } = string.Empty;
}
