/*
 * Loads the PostgreSQL highlighting rules for the SQL editor from an XSHD resource embedded in the
 * assembly, once, on the first read of Definition; later reads share that instance.
 */
using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace PostgreSqlStudio.Services;

public static class PostgreSqlSyntaxHighlighting
{
    /// <summary>
    /// Lazy also caches a failed load, so every later read rethrows the same exception.
    /// </summary>
    private static readonly Lazy<IHighlightingDefinition> LazyDefinition = new(Load);

    public static IHighlightingDefinition Definition => LazyDefinition.Value;

    private static IHighlightingDefinition Load()
    {
        using var stream = typeof(PostgreSqlSyntaxHighlighting).Assembly.GetManifestResourceStream("PostgreSqlStudio.Resources.PostgreSql.xshd")
            ?? throw new InvalidOperationException("Die SQL-Syntaxdefinition fehlt in der Anwendung.");
        using var reader = XmlReader.Create(stream);
        return HighlightingLoader.Load(reader, HighlightingManager.Instance);
    }
}
