/*
 * Runs pg_dump and pg_restore for one connection profile through PgToolsService and shows the tool
 * output in the dialog. On load it fills in the tool paths that the service finds and a default
 * backup file name. The backup and restore handlers read the paths and options from the form,
 * disable the controls while the tool runs, and turn a failed exit code into an error dialog. The
 * profile's ReadOnly flag blocks restore in three places: on load, in SetBusy and in the restore
 * handler itself.
 */
using System.Windows;
using Microsoft.Win32;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Dialogs;

public partial class BackupRestoreDialog : Window
{
    /// <summary>
    /// The profile passed in by the caller; its Database, Host and ReadOnly values drive the title,
    /// the default file name and whether restore is allowed.
    /// </summary>
    private readonly ConnectionProfile _profile;
    private readonly PgToolsService _service = new();

    public BackupRestoreDialog(ConnectionProfile profile)
    {
        InitializeComponent();
        _profile = profile;
        Owner = Application.Current.MainWindow;
        DatabaseText.Text = "Backup und Restore: " + profile.Host + "/" + profile.Database;
    }

    /// <summary>
    /// The finders may return null when a tool is not found, so the path box is left empty for the
    /// user to fill in.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        PgDumpText.Text = _service.FindPgDump() ?? string.Empty;
        PgRestoreText.Text = _service.FindPgRestore() ?? string.Empty;
        // The default name has the form "{Database}-yyyyMMdd-HHmmss.backup" and is placed in the
        // user's Documents folder, so repeated backups get distinct names down to the second.
        BackupFileText.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"{_profile.Database}-{DateTime.Now:yyyyMMdd-HHmmss}.backup");
        RestoreButton.IsEnabled = !_profile.ReadOnly;
    }

    private void BrowsePgDump_Click(object sender, RoutedEventArgs e)
    {
        // When the picker is cancelled, SelectExecutable returns null and the current text is
        // kept.
        PgDumpText.Text = SelectExecutable(PgDumpText.Text, "pg_dump.exe") ?? PgDumpText.Text;
    }

    private void BrowsePgRestore_Click(object sender, RoutedEventArgs e)
    {
        PgRestoreText.Text = SelectExecutable(PgRestoreText.Text, "pg_restore.exe") ?? PgRestoreText.Text;
    }

    private void BrowseBackupFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PostgreSQL-Backup (*.backup)|*.backup|Alle Dateien (*.*)|*.*",
            FileName = Path.GetFileName(BackupFileText.Text),
            AddExtension = true
        };

        if (dialog.ShowDialog() == true)
        {
            BackupFileText.Text = dialog.FileName;
        }
    }

    private void BrowseRestoreFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PostgreSQL-Backup (*.backup;*.dump)|*.backup;*.dump|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            RestoreFileText.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// This is an async void event handler, so any exception not caught here would not reach a
    /// caller; the catch turns every failure into an error dialog.
    /// </summary>
    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true);
            OutputText.Text = "Backup wird erstellt …";
            var result = await _service.BackupAsync(_profile, PgDumpText.Text, BackupFileText.Text);
            // The tool output is shown before the exit code is checked, so it stays visible when
            // the run fails.
            OutputText.Text = result.Output;
            if (!result.Successful)
            {
                // A failed result is rethrown so that it reaches the same catch and error dialog
                // as exceptions from the service.
                throw new InvalidOperationException($"pg_dump wurde mit Exitcode {result.ExitCode} beendet.");
            }

            MessageDialog.ShowSuccess("Backup abgeschlossen", $"Die Sicherung wurde unter „{BackupFileText.Text}“ gespeichert.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Backup fehlgeschlagen", ex.Message, ex.ToString());
        }
        finally
        {
            // Runs on success, on failure and on exception, so the controls are always enabled
            // again afterwards.
            SetBusy(false);
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // This is checked again here even though the button is disabled for read-only profiles.
        if (_profile.ReadOnly)
        {
            MessageDialog.ShowWarning("Restore nicht möglich", "Das Verbindungsprofil ist auf Nur-Lesen eingestellt.");
            return;
        }

        // The extra note about --clean is passed only when that option is checked; if the user
        // declines, the handler returns before any control is disabled.
        if (!MessageDialog.Confirm("Restore wirklich starten?", "Die Sicherung wird in die Datenbank „" + _profile.Database + "“ eingespielt. Vorhandene Daten können überschrieben werden.", CleanCheck.IsChecked == true ? "Die Option --clean entfernt vorhandene Objekte vor dem Wiederherstellen." : null))
        {
            return;
        }

        try
        {
            SetBusy(true);
            OutputText.Text = "Restore wird ausgeführt …";
            var result = await _service.RestoreAsync(_profile, PgRestoreText.Text, RestoreFileText.Text, CleanCheck.IsChecked == true, NoOwnerCheck.IsChecked == true);
            OutputText.Text = result.Output;
            if (!result.Successful)
            {
                throw new InvalidOperationException($"pg_restore wurde mit Exitcode {result.ExitCode} beendet.");
            }

            MessageDialog.ShowSuccess("Restore abgeschlossen", "Die Sicherung wurde erfolgreich eingespielt. Aktualisieren Sie anschließend den Datenbankbaum.");
        }
        catch (Exception ex)
        {
            MessageDialog.ShowError("Restore fehlgeschlagen", ex.Message, ex.ToString());
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        BackupButton.IsEnabled = !busy;
        // Restore stays disabled after a run when the profile is read-only, matching the rule set
        // in Window_Loaded.
        RestoreButton.IsEnabled = !busy && !_profile.ReadOnly;
        ActionTabs.IsEnabled = !busy;
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled. The first filter entry
    /// matches only the exact expected file name, and the dialog starts at the current path only
    /// when that file exists.
    /// </summary>
    private static string? SelectExecutable(string currentPath, string expectedName)
    {
        var dialog = new OpenFileDialog
        {
            Filter = expectedName + "|" + expectedName + "|Programme (*.exe)|*.exe",
            FileName = File.Exists(currentPath) ? currentPath : expectedName
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
