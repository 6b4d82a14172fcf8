/*
 * Collects a schema, a table name and an editable list of column definitions, then passes them to
 * the database service, which builds CREATE TABLE text. The caller reads that text from ResultSql
 * after the dialog returns true.
 */
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;
using System.Collections.ObjectModel;
using System.Windows;

namespace PostgreSqlStudio.Dialogs;

public partial class CreateTableDialog : Window
{
    private readonly PostgreSqlDatabaseService _service;

    public CreateTableDialog(PostgreSqlDatabaseService service, string defaultSchema = "public")
    {
        InitializeComponent();
        _service = service;
        Owner = Application.Current.MainWindow;
        SchemaText.Text = defaultSchema;

        // Pre-seeds two starter columns for the user to adjust in the grid: a non-null bigint
        // identity primary key and a non-null text column.
        Columns.Add(new TableColumnDefinition
        {
            Name = "id",
            DataType = "bigint",
            IsNullable = false,
            IsPrimaryKey = true,
            IsIdentity = true
        });

        Columns.Add(new TableColumnDefinition
        {
            Name = "bezeichnung",
            DataType = "text",
            IsNullable = false
        });

        // Bindings resolve against the dialog itself, which makes Columns reachable as a bound
        // property.
        DataContext = this;
    }

    public ObservableCollection<TableColumnDefinition> Columns { get; } = [];

    /// <summary>
    /// Stays empty unless generation succeeds.
    /// </summary>
    public string ResultSql { get; private set; } = string.Empty;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SchemaText.Text) || string.IsNullOrWhiteSpace(TableText.Text))
        {
            MessageDialog.ShowWarning("Angaben fehlen", "Schema und Tabellenname sind erforderlich.");
            return;
        }

        try
        {
            // Commits the pending cell edit and then the row edit first, so that a value still
            // being typed reaches Columns before the SQL is generated.
            ColumnsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            ColumnsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            ResultSql = _service.GenerateCreateTableSql(SchemaText.Text, TableText.Text, Columns);
            // Setting DialogResult closes the modally shown window and reports success. If
            // generation throws, the dialog stays open with the error shown so the user can
            // correct the definition.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Tabellendefinition ist ungültig", ex.Message, ex.ToString());
        }
    }
}
