/*
 * Lets the user edit a connection profile in a WPF window and either test it against the server or
 * save it. The constructor copies the profile's Clone result into the input controls. ApplyInput
 * validates the controls and writes them back into that copy. Both the test and save buttons run
 * ApplyInput first, so a test also changes Profile even if the dialog is later dismissed.
 */
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;
using System.Windows;

namespace PostgreSqlStudio.Dialogs
{
    public partial class ConnectionDialog : Window
    {
        private readonly PostgreSqlDatabaseService _databaseService = new();

        public ConnectionDialog(ConnectionProfile profile)
        {
            InitializeComponent();

            // The controls edit the profile's Clone result, which callers read back through
            // Profile.
            Profile = profile.Clone();
            EnvironmentBox.ItemsSource = Enum.GetValues<DatabaseEnvironment>();
            SslModeBox.ItemsSource = Enum.GetValues<Npgsql.SslMode>();

            NameBox.Text = Profile.Name;
            HostBox.Text = Profile.Host;
            PortBox.Text = Profile.Port.ToString();
            DatabaseBox.Text = Profile.Database;
            UsernameBox.Text = Profile.Username;
            PasswordBox.Password = Profile.Password;
            EnvironmentBox.SelectedItem = Profile.Environment;
            SslModeBox.SelectedItem = Profile.SslMode;
            RememberPasswordBox.IsChecked = Profile.RememberPassword;
            ReadOnlyBox.IsChecked = Profile.ReadOnly;
        }

        public ConnectionProfile Profile { get; }

        /// <summary>
        /// On a validation failure this returns false before any assignment, so Profile keeps its
        /// earlier values.
        /// </summary>
        private bool ApplyInput()
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text) ||
                string.IsNullOrWhiteSpace(HostBox.Text) ||
                string.IsNullOrWhiteSpace(DatabaseBox.Text) ||
                string.IsNullOrWhiteSpace(UsernameBox.Text))
            {
                MessageDialog.ShowWarning("Unvollständige Angaben", "Profilname, Server, Datenbank und Benutzer werden benötigt.");
                return false;
            }

            // A non-numeric entry fails TryParse, and "0" or "70000" fail the range check, while
            // "5432" passes.
            if (!int.TryParse(PortBox.Text, out var port) || port is < 1 or > 65535)
            {
                MessageDialog.ShowWarning("Ungültiger Port", "Bitte geben Sie einen Port zwischen 1 und 65535 an.");
                return false;
            }

            Profile.Name = NameBox.Text.Trim();
            Profile.Host = HostBox.Text.Trim();
            Profile.Port = port;
            Profile.Database = DatabaseBox.Text.Trim();
            Profile.Username = UsernameBox.Text.Trim();
            // The password is stored untrimmed, unlike the text fields, because spaces may belong
            // to it.
            Profile.Password = PasswordBox.Password;

            Profile.Environment = EnvironmentBox.SelectedItem is DatabaseEnvironment selectedEnvironment
                ? selectedEnvironment
                : default;

            // With no SSL mode selected, Require is used rather than the enum's default value.
            Profile.SslMode = SslModeBox.SelectedItem is Npgsql.SslMode selectedSslMode
                ? selectedSslMode
                : Npgsql.SslMode.Require;

            Profile.RememberPassword = RememberPasswordBox.IsChecked == true;
            Profile.ReadOnly = ReadOnlyBox.IsChecked == true;

            return true;
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            if (!ApplyInput())
            {
                return;
            }

            try
            {
                // Disabling the button before the await stops a second click from starting another
                // test while the first is still running.
                TestButton.IsEnabled = false;
                TestButton.Content = "Verbindung wird geprüft …";

                var message = await _databaseService.TestConnectionAsync(Profile);

                MessageDialog.ShowSuccess("Verbindung erfolgreich", message);
            }
            catch (Exception ex)
            {
                // The formatter is given the profile as well as the exception, and the full
                // exception text is passed on as details.
                var presentation = PostgreSqlErrorFormatter.Format(ex, Profile);

                MessageDialog.ShowError(
                    "Verbindung fehlgeschlagen",
                    presentation.Message,
                    ex.ToString(),
                    presentation.Recommendation);
            }
            finally
            {
                // Running in finally restores the button after both success and failure.
                TestButton.IsEnabled = true;
                TestButton.Content = "Verbindung testen";
            }
        }


        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ApplyInput())
            {
                return;
            }

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
