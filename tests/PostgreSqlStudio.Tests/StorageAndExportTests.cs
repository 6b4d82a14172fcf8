using System.Globalization;
using ClosedXML.Excel;
using Npgsql;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;
using static PostgreSqlStudio.Tests.TestServer;

namespace PostgreSqlStudio.Tests;

public class StorageAndExportTests
{
    /// <summary>
    /// The first row's text has a semicolon, quotes and a newline to force CSV quoting, and its
    /// leer column is NULL.
    /// </summary>
    private const string ResultSql = """
        SELECT 'a;b "c"' || chr(10) || 'd' AS text, 1.5 AS zahl, DATE '2024-02-29' AS datum, NULL::int AS leer
        UNION ALL
        SELECT 'zweite', 2, DATE '2024-03-01', 7
        """;

    [Fact]
    public async Task ProfilesComeBackWithEveryFieldButThePassword()
    {
        var store = new ConnectionProfileStore();
        var first = new ConnectionProfile
        {
            Name = "Produktion", Host = "db.example", Port = 6543, Database = "erp", Username = "app", Password = "geheim",
            SslMode = SslMode.VerifyFull, ReadOnly = true, Environment = DatabaseEnvironment.Produktion
        };
        var second = new ConnectionProfile { Name = "Lokal", Password = "auch-geheim", Environment = DatabaseEnvironment.Entwicklung };
        // Fields includes ProtectedPassword but not Password, so the plain password is
        // deliberately left out of the comparison.
        static object Fields(ConnectionProfile profile) => (profile.Id, profile.Name, profile.Host, profile.Port, profile.Database,
            profile.Username, profile.SslMode, profile.RememberPassword, profile.ReadOnly, profile.Environment, profile.ProtectedPassword);

        await store.SaveAsync([first, second]);
        var loaded = await store.LoadAsync();

        Assert.Equal([Fields(first), Fields(second)], loaded.Select(Fields));
        Assert.All(loaded, profile => Assert.Equal(string.Empty, profile.Password));
        // "geheim" is part of both passwords, so neither plain password may appear anywhere in the
        // file.
        Assert.DoesNotContain("geheim", await File.ReadAllTextAsync(Path.Combine(AppPaths.DataDirectory, "profiles.json")));
    }

    [Fact]
    public async Task HistoryKeepsTheNewest200NewestFirst()
    {
        var history = new QueryHistoryService();

        // 201 entries are one over the limit, so the oldest, "SELECT 1", must be dropped.
        for (var number = 1; number <= 201; number++)
        {
            await history.AddAsync(new QueryHistoryEntry { Sql = $"SELECT {number}", ProfileName = "Test", ExecutedAt = DateTimeOffset.Now, Successful = true });
        }

        var entries = await history.LoadAsync();
        Assert.Equal(200, entries.Count);
        Assert.Equal(["SELECT 201", "SELECT 200", "SELECT 199"], entries.Take(3).Select(entry => entry.Sql));
        Assert.Equal("SELECT 2", entries[^1].Sql);
    }

    [Fact]
    public async Task CsvHoldsTheRowsAsShownQuotedWhereNeeded()
    {
        var resultSet = (await Service.ExecuteAsync(Profile(), ResultSql, 100, 30, CancellationToken.None)).ResultSets[0];
        var fileName = Path.GetTempFileName();

        await new ExportService().ExportCsvAsync(resultSet, fileName);

        // Numbers and dates are written in the current culture, so the expected text is built with
        // that culture too.
        var culture = CultureInfo.CurrentCulture;
        var bytes = await File.ReadAllBytesAsync(fileName);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        // The quoted field doubles its quotes and keeps its bare "\n", while rows end in
        // Environment.NewLine. NULL is written as an empty field.
        Assert.Equal(
            "text;zahl;datum;leer" + Environment.NewLine
            + $"\"a;b \"\"c\"\"\nd\";{1.5m.ToString(culture)};{new DateOnly(2024, 2, 29).ToString(culture)};" + Environment.NewLine
            + $"zweite;{2m.ToString(culture)};{new DateOnly(2024, 3, 1).ToString(culture)};7" + Environment.NewLine,
            await File.ReadAllTextAsync(fileName));
    }

    [Fact]
    public async Task ExcelHoldsNumbersAndDatesAsSuchAndOnlyTheFilteredRows()
    {
        var resultSet = (await Service.ExecuteAsync(Profile(), ResultSql, 100, 30, CancellationToken.None)).ResultSets[0];
        // The filter as MainViewModel builds it over every column, the NULL column included.
        resultSet.Rows.RowFilter = string.Join(" OR ", new[] { "text", "zahl", "datum", "leer" }.Select(column => $"CONVERT([{column}], 'System.String') LIKE '%;b%'"));
        // GetTempFileName creates a .tmp file; the .xlsx path next to it is a new one.
        var fileName = Path.ChangeExtension(Path.GetTempFileName(), ".xlsx");

        new ExportService().ExportExcel(resultSet, fileName);

        using var workbook = new XLWorkbook(fileName);
        var sheet = Assert.Single(workbook.Worksheets);
        Assert.Equal("Ergebnis 1", sheet.Name);
        Assert.Equal(["text", "zahl", "datum", "leer"], sheet.Row(1).Cells(1, 4).Select(cell => cell.GetString()));
        Assert.Equal("a;b \"c\"\nd", sheet.Cell(2, 1).GetString());
        // Numbers and dates are written as typed cells, not as text.
        Assert.Equal(1.5, sheet.Cell(2, 2).GetDouble());
        Assert.Equal(new DateTime(2024, 2, 29), sheet.Cell(2, 3).GetDateTime());
        Assert.True(sheet.Cell(2, 4).Value.IsBlank);
        // The filter only matches the first row, so nothing is written after it.
        Assert.True(sheet.Row(3).IsEmpty());
    }
}
