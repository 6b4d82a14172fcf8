using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Tests;

public class SqlSafetyAnalyzerTests
{
    /// <summary>
    /// These cover a lowercase TRUNCATE after a harmless statement, UPDATE ONLY with an alias, and
    /// a DELETE inside a CTE whose WHERE belongs to the outer query. The last case has a WHERE only
    /// in its subquery, which must not count for the UPDATE.
    /// </summary>
    [Theory]
    [InlineData("SELECT 1; truncate kunden", "TRUNCATE")]
    [InlineData("DELETE FROM kunden", "DELETE ohne WHERE")]
    [InlineData("UPDATE ONLY kunden AS k SET name = 'x'", "UPDATE ohne WHERE")]
    [InlineData("WITH weg AS (DELETE FROM kunden RETURNING id) SELECT * FROM weg WHERE id > 1", "DELETE ohne WHERE")]
    [InlineData("UPDATE kunden SET name = (SELECT name FROM alt WHERE alt.id = 1)", "UPDATE ohne WHERE")]
    public void CriticalStatementsNeedConfirmation(string sql, string expected)
    {
        var result = SqlSafetyAnalyzer.Analyze(sql);

        Assert.True(result.RequiresConfirmation);
        Assert.StartsWith(expected, Assert.Single(result.Warnings), StringComparison.Ordinal);
    }

    /// <summary>
    /// Keywords inside comments (nested ones too), string literals (an E-string with an escaped
    /// quote too), quoted identifiers and dollar quotes must be skipped. So must UPDATE and DELETE
    /// in FOR UPDATE, ON DELETE and trigger events.
    /// </summary>
    [Theory]
    [InlineData("SELECT * FROM kunden")]
    [InlineData("DELETE FROM kunden WHERE id = 1; UPDATE kunden SET name = 'x' WHERE id = 2")]
    [InlineData("-- DROP TABLE kunden\nSELECT 1 /* TRUNCATE /* verschachtelt */ kunden */")]
    [InlineData("SELECT 'DROP TABLE kunden', E'it\\'s; DELETE FROM kunden', \"drop\" FROM kunden")]
    [InlineData("SELECT $body$ DELETE FROM kunden $body$, $$ ALTER $$")]
    [InlineData("SELECT * FROM kunden FOR UPDATE")]
    [InlineData("CREATE TABLE b (k int REFERENCES kunden ON DELETE CASCADE ON UPDATE SET NULL)")]
    [InlineData("CREATE TRIGGER t BEFORE UPDATE OR DELETE ON kunden FOR EACH ROW EXECUTE FUNCTION f()")]
    public void HarmlessStatementsAndWordsInCommentsOrLiteralsPass(string sql)
    {
        var result = SqlSafetyAnalyzer.Analyze(sql);

        Assert.False(result.RequiresConfirmation, string.Join(" ", result.Warnings));
    }

    [Fact]
    public void EachFindingIsReportedOnce()
    {
        // The two DROPs give a single warning, so three kinds of finding give 3 warnings.
        var result = SqlSafetyAnalyzer.Analyze("DROP TABLE a; DROP TABLE b; DELETE FROM c; UPDATE d SET x = 1");

        Assert.Equal(3, result.Warnings.Count);
    }
}
