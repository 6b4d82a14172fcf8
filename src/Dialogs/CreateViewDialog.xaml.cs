/*
 * Asks for a schema, a view name, a SELECT body and a replace flag, and hands them to the database
 * service to build CREATE VIEW text. That text is exposed through ResultSql once the dialog
 * returns true. Any exception the service throws is shown, and the dialog stays open.
 */
using PostgreSqlStudio.Services;
using System.Windows;

namespace PostgreSqlStudio.Dialogs;

public partial class CreateViewDialog : Window
{
    private readonly PostgreSqlDatabaseService _service;

    public CreateViewDialog(PostgreSqlDatabaseService service, string defaultSchema = "public")
    {
        InitializeComponent();
        _service = service;
        Owner = Application.Current.MainWindow;
        SchemaText.Text = defaultSchema;
    }

    public string ResultSql { get; private set; } = string.Empty;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Only the two names are checked here; the SELECT text is passed on unchecked.
        if (string.IsNullOrWhiteSpace(SchemaText.Text) || string.IsNullOrWhiteSpace(ViewText.Text))
        {
            MessageDialog.ShowWarning("Angaben fehlen", "Schema und Viewname sind erforderlich.");
            return;
        }

        try
        {
            // IsChecked is a nullable bool, so comparing it with true turns both unchecked and
            // indeterminate into false.
            ResultSql = _service.GenerateCreateViewSql(
                SchemaText.Text,
                ViewText.Text,
                SelectSqlText.Text,
                ReplaceCheck.IsChecked == true);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("View-Definition ist ungültig", ex.Message, ex.ToString());
        }
    }
}
