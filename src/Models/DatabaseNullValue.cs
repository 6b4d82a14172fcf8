/*
 * A single marker object for database NULL, shown as "<NULL>".
 */
namespace PostgreSqlStudio.Models;

public sealed class DatabaseNullValue
{
    public static DatabaseNullValue Instance { get; } = new();

    private DatabaseNullValue()
    {
    }

    public override string ToString() => "<NULL>";
}
