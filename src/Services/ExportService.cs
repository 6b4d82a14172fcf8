/*
 * Writes a query result to disk as semicolon-separated CSV or as an Excel workbook built with
 * ClosedXML. Both methods take the column list from the DataTable behind resultSet.Rows but
 * enumerate the view itself. Only the rows the view currently shows are written, in its order.
 * Database nulls become empty fields or blank cells in both formats.
 */
using System.Data;
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using PostgreSqlStudio.Models;

namespace PostgreSqlStudio.Services;

/// <summary>
/// Exportiert ein Abfrageergebnis so, wie es angezeigt wird (ein aktiver Ergebnisfilter gilt), als CSV oder Excel-Arbeitsmappe.
/// </summary>
public sealed class ExportService
{
    public async Task ExportCsvAsync(QueryResultSet resultSet, string fileName)
    {
        var columns = resultSet.Rows.Table!.Columns.Cast<DataColumn>().ToList();
        var builder = new StringBuilder();
        // The header line holds the column names, quoted by CsvField where needed.
        builder.AppendLine(string.Join(";", columns.Select(column => CsvField(column.ColumnName))));
        foreach (DataRowView row in resultSet.Rows)
        {
            // Non-null values use the current culture, so 1.5 becomes "1,5" under German settings;
            // the semicolon separator therefore does not clash with decimal commas.
            builder.AppendLine(string.Join(";", columns.Select(column => CsvField(IsNull(row[column.Ordinal])
                ? string.Empty
                : Convert.ToString(row[column.Ordinal], CultureInfo.CurrentCulture) ?? string.Empty))));
        }

        // UTF8Encoding(true) writes a byte order mark, which lets Excel detect UTF-8 when opening
        // the file.
        await File.WriteAllTextAsync(fileName, builder.ToString(), new UTF8Encoding(true));
    }

    public void ExportExcel(QueryResultSet resultSet, string fileName)
    {
        var columns = resultSet.Rows.Table!.Columns.Cast<DataColumn>().ToList();
        using var workbook = new XLWorkbook();
        // Replaces characters that Excel forbids in sheet names with underscores and cuts the name
        // to Excel's 31-character limit.
        var sheetName = new string(resultSet.Title.Select(character => "[]:*?/\\".Contains(character) ? '_' : character).ToArray());
        var worksheet = workbook.Worksheets.Add(sheetName.Length > 31 ? sheetName[..31] : sheetName);
        for (var column = 0; column < columns.Count; column++)
        {
            worksheet.Cell(1, column + 1).Value = columns[column].ColumnName;
        }

        worksheet.Row(1).Style.Font.Bold = true;
        var rowNumber = 2;
        foreach (DataRowView row in resultSet.Rows)
        {
            for (var column = 0; column < columns.Count; column++)
            {
                // Cells get native types so Excel can sort and calculate. DateTimeOffset keeps
                // only its DateTime and loses the offset. DateOnly becomes midnight of that day.
                // Every numeric type becomes double, so long or decimal values beyond double
                // precision are rounded. Anything else becomes text.
                worksheet.Cell(rowNumber, column + 1).Value = row[column] switch
                {
                    _ when IsNull(row[column]) => Blank.Value,
                    bool value => value,
                    DateTime value => value,
                    DateTimeOffset value => value.DateTime,
                    DateOnly value => value.ToDateTime(TimeOnly.MinValue),
                    TimeSpan value => value,
                    byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToDouble(row[column], CultureInfo.InvariantCulture),
                    var value => Convert.ToString(value, CultureInfo.CurrentCulture)
                };
            }

            rowNumber++;
        }

        // Freezing row 1 keeps the header visible while scrolling.
        worksheet.SheetView.FreezeRows(1);
        workbook.SaveAs(fileName);
    }

    /// <summary>
    /// Treats the app's DatabaseNullValue the same as ADO.NET's DBNull.
    /// </summary>
    private static bool IsNull(object value) => value is DatabaseNullValue or DBNull;

    private static string CsvField(string value)
    {
        // Quotes a field only if it contains a semicolon, quote or line break, doubling inner
        // quotes: a"b becomes "a""b".
        return value.IndexOfAny([';', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
