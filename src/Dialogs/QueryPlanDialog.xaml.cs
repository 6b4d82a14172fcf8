/*
 * Shows the given SQL and loads its execution plan into a tree, raw JSON and a planning and
 * execution time line. It first loads the plan without ANALYZE when the window loads. Reloading
 * with the checkbox set asks for confirmation first, because ANALYZE runs the statement.
 */
using System.Windows;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Dialogs;

public partial class QueryPlanDialog : Window
{
    private readonly ConnectionProfile _profile;
    private readonly string _sql;
    private readonly PostgreSqlDatabaseService _service;

    public QueryPlanDialog(ConnectionProfile profile, string sql, PostgreSqlDatabaseService service)
    {
        InitializeComponent();
        _profile = profile;
        _sql = sql;
        _service = service;
        Owner = Application.Current.MainWindow;
        SqlText.Text = sql;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The first load passes analyze false, so no confirmation is needed when the window opens.
        await LoadPlanAsync(analyze: false);
    }

    private async void LoadPlan_Click(object sender, RoutedEventArgs e)
    {
        var analyze = AnalyzeCheck.IsChecked == true;
        // The confirmation is only shown when ANALYZE is checked; declining leaves the current
        // plan in place.
        if (analyze && !MessageDialog.Confirm(
                "Abfrage mit ANALYZE ausführen?",
                "ANALYZE führt das SQL tatsächlich aus. Schreibende Statements verändern dabei Daten."))
            return;
        await LoadPlanAsync(analyze);
    }

    private async Task LoadPlanAsync(bool analyze)
    {
        try
        {
            // Disabling the window blocks a second load while this one runs, and the finally block
            // re-enables it even after an error.
            IsEnabled = false;
            var result = await _service.ExplainAsync(_profile, _sql, analyze);
            PlanTree.ItemsSource = result.Roots;
            JsonText.Text = result.RawJson;
            TimingText.Text = $"Planung: {FormatTime(result.PlanningTime)} · Ausführung: {FormatTime(result.ExecutionTime)}";
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Ausführungsplan konnte nicht geladen werden", ex.Message, ex.ToString());
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Null times show a dash; 12.5 becomes 12.5 with three decimals plus "ms", using the current
    /// culture's separators.
    /// </summary>
    private static string FormatTime(decimal? milliseconds)
        => milliseconds is null ? "–" : $"{milliseconds:N3} ms";
}
