using System.Data;
using PostgreSqlStudio.Models;
using static PostgreSqlStudio.Tests.TestServer;

namespace PostgreSqlStudio.Tests;

public class TableEditorTests
{
    // The rows that CreateTableDialog starts with, plus a nullable numeric column with a default.
    private static TableColumnDefinition[] DialogColumns() =>
    [
        new() { Name = "id", DataType = "bigint", IsNullable = false, IsPrimaryKey = true, IsIdentity = true },
        new() { Name = "bezeichnung", DataType = "text", IsNullable = false },
        new() { Name = "preis", DataType = "numeric(10,2)", DefaultValue = "0" },
        new() { Name = "  ", DataType = "text" }
    ];

    private static async Task<ConnectionProfile> CreateArticlesAsync()
    {
        var profile = await CreateDatabaseAsync();
        // The whitespace-only fourth column must be skipped, because the table ends up with three
        // columns.
        await Service.ExecuteNonQueryAsync(profile, Service.GenerateCreateTableSql("public", "Artikel", DialogColumns()));
        // id is an identity column, so these rows get the ids 1 and 2.
        await Service.ExecuteNonQueryAsync(profile, "INSERT INTO \"Artikel\" (bezeichnung, preis) VALUES ('Stift', 2), ('Heft', 3)");
        return profile;
    }

    private static async Task<string?> RowsAsync(ConnectionProfile profile) => (string?)await ScalarAsync(profile,
        "SELECT string_agg(concat_ws(' ', id, bezeichnung, preis), ', ' ORDER BY id) FROM \"Artikel\"");

    [Fact]
    public async Task CreateTableAndViewSqlMakeWhatTheDialogsDescribe()
    {
        var profile = await CreateArticlesAsync();

        // The first call has a trailing semicolon and newline. The second reuses the name with
        // true and must replace the existing view.
        await Service.ExecuteNonQueryAsync(profile, Service.GenerateCreateViewSql("public", "Teure Artikel", "SELECT * FROM \"Artikel\" WHERE preis > 2;\n", false));
        await Service.ExecuteNonQueryAsync(profile, Service.GenerateCreateViewSql("public", "Teure Artikel", "SELECT * FROM \"Artikel\" WHERE preis > 2", true));

        // Only Heft, at 3, costs more than 2.
        Assert.Equal("Heft", await ScalarAsync(profile, "SELECT string_agg(bezeichnung, ',') FROM \"Teure Artikel\""));
        // concat_ws skips NULLs, so bezeichnung has no identity or default part. numeric(10,2) is
        // reported only as numeric.
        Assert.Equal("id bigint NO ALWAYS, bezeichnung text NO, preis numeric YES 0", await ScalarAsync(profile, """
            SELECT string_agg(concat_ws(' ', column_name, data_type, is_nullable, identity_generation, column_default), ', ' ORDER BY ordinal_position)
            FROM information_schema.columns WHERE table_name = 'Artikel'
            """));
        Assert.Equal("id", await ScalarAsync(profile, "SELECT a.attname FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY (i.indkey) WHERE i.indrelid = '\"Artikel\"'::regclass AND i.indisprimary"));
    }

    [Fact]
    public void InvalidDefinitionsAreRefusedWithAGermanMessage()
    {
        // A blank name counts as no column at all.
        var noColumn = Assert.Throws<ArgumentException>(() => Service.GenerateCreateTableSql("public", "t", [new TableColumnDefinition { Name = "" }]));
        var noType = Assert.Throws<ArgumentException>(() => Service.GenerateCreateTableSql("public", "t", [new TableColumnDefinition { Name = "a", DataType = " " }]));
        // Names are trimmed before the duplicate check, so "a" and "a " are the same column.
        var twice = Assert.Throws<ArgumentException>(() => Service.GenerateCreateTableSql("public", "t", [new TableColumnDefinition { Name = "a" }, new TableColumnDefinition { Name = "a " }]));
        // A query made only of whitespace and semicolons counts as missing.
        var noSelect = Assert.Throws<ArgumentException>(() => Service.GenerateCreateViewSql("public", "v", " ; ", false));

        Assert.StartsWith("Die Tabelle benötigt mindestens eine Spalte.", noColumn.Message);
        Assert.StartsWith("Für die Spalte „a“ fehlt der Datentyp.", noType.Message);
        Assert.StartsWith("Die Spalte „a“ ist mehrfach angegeben.", twice.Message);
        Assert.StartsWith("Die SELECT-Abfrage der View fehlt.", noSelect.Message);
    }

    [Fact]
    public async Task AddedChangedAndDeletedRowsAreSavedTogether()
    {
        var profile = await CreateArticlesAsync();

        var data = await Service.LoadEditableTableAsync(profile, "public", "Artikel", 500);
        Assert.Equal(["id"], data.PrimaryKeyColumns);
        Assert.Equal(["id"], data.GeneratedColumns);
        Assert.Equal(["id", "preis"], data.DefaultedColumns);
        Assert.Equal([typeof(long), typeof(string), typeof(decimal)], data.Table.Columns.Cast<DataColumn>().Select(column => column.DataType));
        // A freshly loaded table has no pending changes, so only the edits below are saved.
        Assert.Null(data.Table.GetChanges());
        // The new row leaves id and preis unset. The saved row gets id 3 and the default 0.00, so
        // unset defaulted columns are left to the server.
        var added = data.Table.NewRow();
        added["bezeichnung"] = "Lineal";
        data.Table.Rows.Add(added);
        data.Table.Rows[0]["preis"] = 2.5m;
        data.Table.Rows[1].Delete();
        var result = await Service.SaveTableChangesAsync(profile, data);

        // Stift's price goes from 2 to 2.5, Heft (id 2) is deleted, and Lineal is inserted.
        Assert.Equal((1, 1, 1), (result.Inserted, result.Updated, result.Deleted));
        Assert.Equal("1 Stift 2.50, 3 Lineal 0.00", await RowsAsync(profile));
        // With a limit of 1 and two rows, the load is marked as truncated.
        Assert.True((await Service.LoadEditableTableAsync(profile, "public", "Artikel", 1)).IsTruncated);
    }

    [Fact]
    public async Task TableWithoutKeyTakesNewRowsButRefusesChanges()
    {
        var profile = await CreateDatabaseAsync("CREATE TABLE notizen (text text, erstellt date DEFAULT DATE '2024-01-01'); INSERT INTO notizen VALUES ('alt');");

        var data = await Service.LoadEditableTableAsync(profile, "public", "notizen", 500);
        Assert.False(data.CanUpdateOrDelete);
        // Only text is given; erstellt takes its default of 2024-01-01.
        data.Table.Rows.Add("neu");
        Assert.Equal(1, (await Service.SaveTableChangesAsync(profile, data)).Inserted);
        data = await Service.LoadEditableTableAsync(profile, "public", "notizen", 500);
        data.Table.Rows[0]["text"] = "geändert";
        data.Table.Rows.Add("noch neuer");

        // Because the update is refused, the whole save fails, and "noch neuer" is not inserted
        // either.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SaveTableChangesAsync(profile, data));
        Assert.StartsWith("Die Tabelle besitzt keinen Primärschlüssel", error.Message);
        Assert.Equal("alt 2024-01-01, neu 2024-01-01", await ScalarAsync(profile, "SELECT string_agg(text || ' ' || erstellt, ', ' ORDER BY text) FROM notizen"));
    }

    [Fact]
    public async Task RowDeletedMeanwhileFailsTheSaveWithNothingWritten()
    {
        var profile = await CreateArticlesAsync();
        var data = await Service.LoadEditableTableAsync(profile, "public", "Artikel", 500);
        // id is left null for the server to generate.
        data.Table.Rows.Add(null, "Lineal", 1m);
        data.Table.Rows[1]["bezeichnung"] = "Heft A5";
        // The row the editor changed (id 2) is deleted behind its back.
        await Service.ExecuteNonQueryAsync(profile, "DELETE FROM \"Artikel\" WHERE id = 2");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SaveTableChangesAsync(profile, data));

        Assert.StartsWith("Eine Zeile wurde inzwischen von anderer Seite geändert oder gelöscht.", error.Message);
        // The Lineal insert is rolled back with the failed update, so only Stift remains.
        Assert.Equal("1 Stift 2.00", await RowsAsync(profile));
    }
}
