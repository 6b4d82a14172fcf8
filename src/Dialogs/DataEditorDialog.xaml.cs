/*
 * Opens a grid editor over one table's rows, which the service loads into an EditableTableData
 * with a limit of 500 rows. Its DataTable tracks added, modified and deleted rows. Saving hands
 * that tracked data back to the service and then reloads, so the grid shows the stored state.
 * Reload, save and close each commit pending grid edits first and use GetChanges to detect unsaved
 * work, prompting before discarding it.
 */
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;
using System.Windows;

namespace PostgreSqlStudio.Dialogs;

public partial class DataEditorDialog : Window
{
    private readonly ConnectionProfile _profile;
    private readonly DatabaseObjectNode _node;
    private readonly PostgreSqlDatabaseService _service;
    /// <summary>
    /// Null until a load succeeds; handlers check for null before use.
    /// </summary>
    private EditableTableData? _data;
    /// <summary>
    /// Set once the user agrees to discard changes, so the confirmation is not asked again while
    /// the window closes.
    /// </summary>
    private bool _allowClose;

    public DataEditorDialog(ConnectionProfile profile, DatabaseObjectNode node, PostgreSqlDatabaseService service)
    {
        InitializeComponent();
        _profile = profile;
        _node = node;
        _service = service;
        Owner = Application.Current.MainWindow;
        TitleText.Text = $"Daten: {node.SchemaName}.{node.ObjectName}";
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A node without a schema or object name loads nothing, and the grid stays empty.
        if (_node.SchemaName is null || _node.ObjectName is null)
        {
            return;
        }

        try
        {
            // Disabling the window blocks clicks during the await; finally re-enables it even when
            // loading fails.
            IsEnabled = false;
            _data = await _service.LoadEditableTableAsync(_profile, _node.SchemaName, _node.ObjectName, 500);
            DataGrid.ItemsSource = _data.Table.DefaultView;
            var keyText = _data.PrimaryKeyColumns.Count > 0
                ? "Primärschlüssel: " + string.Join(", ", _data.PrimaryKeyColumns)
                : "Kein Primärschlüssel: vorhandene Zeilen können nicht geändert oder gelöscht werden.";
            // Appends the 500-row note only when the service marks the result as truncated.
            InfoText.Text = $"{_data.Table.Rows.Count:N0} Zeilen geladen{(_data.IsTruncated ? " (auf 500 begrenzt)" : string.Empty)} · {keyText}";
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Tabellendaten konnten nicht geladen werden", ex.Message, ex.ToString());
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void DataGrid_AutoGeneratingColumn(object? sender, System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
    {
        // Setting ItemsSource after _data is assigned makes _data available here. The ordinal
        // match is case-sensitive, and matching columns become read-only with a suffixed header.
        if (_data?.GeneratedColumns.Contains(e.PropertyName, StringComparer.Ordinal) == true)
        {
            e.Column.IsReadOnly = true;
            e.Column.Header = $"{e.Column.Header} (generiert)";
        }
    }

    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        CommitGridEdits();
        // GetChanges returns null when no row is added, modified or deleted, so the prompt appears
        // only when there are pending changes.
        if (_data?.Table.GetChanges() is not null && !MessageDialog.Confirm("Änderungen verwerfen?", "Nicht gespeicherte Änderungen gehen beim Neuladen verloren."))
        {
            return;
        }

        await LoadAsync();
    }

    private void DeleteRows_Click(object sender, RoutedEventArgs e)
    {
        if (_data is null)
        {
            return;
        }

        // Added rows exist only locally and need no key to remove. Any other selected row blocks
        // the whole deletion when the table has no primary key.
        if (!_data.CanUpdateOrDelete && DataGrid.SelectedItems.OfType<System.Data.DataRowView>().Any(row => row.Row.RowState != System.Data.DataRowState.Added))
        {
            MessageDialog.ShowWarning("Löschen nicht möglich", "Die Tabelle besitzt keinen Primärschlüssel.");
            return;
        }

        // Copies the selection first, because deleting rows can change SelectedItems during the
        // loop.
        foreach (var row in DataGrid.SelectedItems.OfType<System.Data.DataRowView>().ToList())
        {
            // Delete removes an Added row outright; other rows are marked Deleted and stay in the
            // change set until saved.
            row.Row.Delete();
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        CommitGridEdits();
        if (_data?.Table.GetChanges() is null)
        {
            MessageDialog.ShowInformation("Keine Änderungen", "Es sind keine Änderungen zu speichern.");
            return;
        }

        if (!MessageDialog.Confirm("Tabellenänderungen speichern?", $"Die Änderungen werden unmittelbar in {_node.SchemaName}.{_node.ObjectName} übernommen."))
        {
            return;
        }

        try
        {
            IsEnabled = false;
            // _data is non-null here, since the GetChanges check above returned early otherwise.
            var result = await _service.SaveTableChangesAsync(_profile, _data);
            MessageDialog.ShowSuccess(
                "Änderungen gespeichert",
                $"Neu: {result.Inserted:N0} · Geändert: {result.Updated:N0} · Gelöscht: {result.Deleted:N0}");
            // Reloading replaces the table with fresh data, which clears the change tracking that
            // has now been saved.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Änderungen konnten nicht gespeichert werden", ex.Message, ex.ToString());
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        CommitGridEdits();
        // Closing proceeds without a prompt once the user has confirmed discarding, or when
        // nothing has changed.
        if (_allowClose || _data?.Table.GetChanges() is null)
        {
            return;
        }

        if (!MessageDialog.Confirm("Editor schließen?", "Nicht gespeicherte Tabellenänderungen werden verworfen."))
        {
            // Cancelling keeps the window open with its changes intact.
            e.Cancel = true;
            return;
        }

        _allowClose = true;
    }

    /// <summary>
    /// The row commit ends the row edit, so the DataRow holds its values and state before
    /// GetChanges runs.
    /// </summary>
    private void CommitGridEdits()
    {
        DataGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        DataGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
    }
}
