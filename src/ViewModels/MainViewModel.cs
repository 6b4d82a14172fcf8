/*
 * Drives the main window of a PostgreSQL client: it holds the connection profiles, the database
 * explorer tree, open SQL documents, query results and history, and exposes them as bindable
 * properties and commands. The constructor gives each command a can-execute predicate built from
 * IsConnected, IsBusy, IsExecuting and the current selections, and every setter that changes one
 * of those calls NotifyCommandStates so the UI re-evaluates them. InitializeAsync must run after
 * construction to load the stored profiles and history. Connecting and refreshing go through
 * LoadExplorerCoreAsync, while running SQL goes through ExecuteSqlAsync, which fills ResultSets
 * and records a history entry. Long operations publish their cancellation source in one shared
 * field that CancelOperation signals.
 */
using System.Collections.ObjectModel;
using Microsoft.Win32;
using PostgreSqlStudio.Dialogs;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Read once in InitializeAsync and written with the whole Profiles collection after a profile
    /// is created, edited, deleted or completed with a password in ConnectAsync.
    /// </summary>
    private readonly ConnectionProfileStore _profileStore = new();

    /// <summary>
    /// Supplies the stored history at startup and persists each new entry from AddHistoryAsync.
    /// </summary>
    private readonly QueryHistoryService _historyService = new();

    /// <summary>
    /// One instance serves every query, explorer load and DDL call, and is also handed to the data
    /// editor, table and view creation, plan, comparison, relationship and role dialogs.
    /// </summary>
    private readonly PostgreSqlDatabaseService _databaseService = new();

    private readonly ExportService _exportService = new();

    /// <summary>
    /// Compared by Id, not by reference, in the SelectedProfile setter to decide whether an open
    /// connection must be dropped.
    /// </summary>
    private ConnectionProfile? _selectedProfile;

    private SqlDocumentViewModel? _selectedDocument;

    private QueryResultSet? _selectedResultSet;

    private DatabaseObjectNode? _selectedExplorerNode;

    /// <summary>
    /// Set to true only after LoadExplorerCoreAsync has loaded the tree; cleared by Disconnect, by
    /// a failed load and by switching to a profile with a different Id.
    /// </summary>
    private bool _isConnected;

    /// <summary>
    /// Marks startup loading, explorer loading and DDL work; kept apart from IsExecuting so
    /// commands can block on one, the other or both.
    /// </summary>
    private bool _isBusy;

    /// <summary>
    /// Marks a running SQL execution from ExecuteSqlAsync.
    /// </summary>
    private bool _isExecuting;

    /// <summary>
    /// Holds the source of whichever explorer load or SQL execution started last, so
    /// CancelOperation can reach it; each operation clears it in its finally block only if it still
    /// holds its own instance.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;

    private string _statusText = "Bereit";

    private string _messages = "Willkommen bei PostgreSQL Studio 0.2.5.";

    private string _objectDetails = "Wählen Sie links ein Datenbankobjekt aus.";

    private string _objectSql = string.Empty;

    private string _durationText = "–";

    private string _rowCountText = "0 Zeilen";

    /// <summary>
    /// Row limit passed to the database service for each execution; the property setter keeps it
    /// within 1 to 1,000,000.
    /// </summary>
    private int _maximumRows = 10000;

    /// <summary>
    /// Per-command timeout passed to the database service; the property setter keeps it within 1 to
    /// 3600 seconds.
    /// </summary>
    private int _commandTimeoutSeconds = 120;

    private string _resultFilter = string.Empty;

    /// <summary>
    /// Shared numbering for new query, object and history documents; post-incremented on use, so
    /// the document the constructor creates is "Abfrage 1" and the next one gets 2.
    /// </summary>
    private int _queryNumber = 1;

    public ObservableCollection<ConnectionProfile> Profiles { get; } = [];

    public ObservableCollection<DatabaseObjectNode> ExplorerRoots { get; } = [];

    public ObservableCollection<SqlDocumentViewModel> Documents { get; } = [];

    public ObservableCollection<QueryResultSet> ResultSets { get; } = [];

    public ObservableCollection<QueryHistoryEntry> History { get; } = [];

    /// <summary>
    /// Builds every command with its enablement rule and then opens one empty query document, so
    /// the editor area is never empty at startup.
    /// </summary>
    public MainViewModel()
    {
        NewConnectionCommand = new AsyncRelayCommand(NewConnectionAsync);
        // Profile editing and deletion stay blocked while SQL runs, so the profile in use cannot
        // change under an execution.
        EditConnectionCommand = new AsyncRelayCommand(EditConnectionAsync, () => SelectedProfile is not null && !IsExecuting);
        DeleteConnectionCommand = new AsyncRelayCommand(DeleteConnectionAsync, () => SelectedProfile is not null && !IsExecuting);
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => SelectedProfile is not null && !IsBusy && !IsExecuting);
        DisconnectCommand = new RelayCommand(Disconnect, () => IsConnected && !IsExecuting);
        RefreshExplorerCommand = new AsyncRelayCommand(RefreshExplorerAsync, () => IsConnected && !IsBusy && !IsExecuting);
        NewQueryCommand = new RelayCommand(NewQuery);
        OpenSqlCommand = new AsyncRelayCommand(OpenSqlAsync);
        SaveSqlCommand = new AsyncRelayCommand(() => SaveSqlAsync(false), () => SelectedDocument is not null);
        SaveSqlAsCommand = new AsyncRelayCommand(() => SaveSqlAsync(true), () => SelectedDocument is not null);
        // Accepts a specific document as the command parameter (for example from a tab's close
        // button) and falls back to the selected document when none is given.
        CloseQueryCommand = new RelayCommand(parameter => CloseQuery(parameter as SqlDocumentViewModel ?? SelectedDocument), parameter => parameter is SqlDocumentViewModel || SelectedDocument is not null);
        // Reads SelectedDocument.Text when invoked, not when the command is built, so the current
        // editor content is what runs.
        ExecuteCommand = new AsyncRelayCommand(() => ExecuteSqlAsync(SelectedDocument?.Text), CanExecuteSql);
        // Enabled during either kind of long operation, because both publish their cancellation
        // source in the same field.
        CancelCommand = new RelayCommand(CancelOperation, () => IsExecuting || IsBusy);
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, () => SelectedResultSet is not null);
        ExportExcelCommand = new RelayCommand(ExportExcel, () => SelectedResultSet is not null);
        OpenObjectSqlCommand = new RelayCommand(OpenObjectSql, () => !string.IsNullOrWhiteSpace(ObjectSql));
        OpenHistoryCommand = new RelayCommand(parameter => OpenHistory(parameter as QueryHistoryEntry));
        ClearResultsCommand = new RelayCommand(ClearResults, () => ResultSets.Count > 0);
        AboutCommand = new RelayCommand(() => new AboutDialog().ShowDialog());
        OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
        EditTableDataCommand = new RelayCommand(EditTableData, CanUseSelectedTable);
        // Table and view creation use CanChangeDatabase, which also rejects read-only profiles.
        CreateTableCommand = new AsyncRelayCommand(CreateTableAsync, CanChangeDatabase);
        CreateViewCommand = new AsyncRelayCommand(CreateViewAsync, CanChangeDatabase);
        // Unlike most database commands, this one checks IsBusy but not IsExecuting, so DDL can be
        // generated while a query is running.
        GenerateDdlCommand = new AsyncRelayCommand(GenerateDdlAsync,
            () => IsConnected && SelectedProfile is not null && SelectedExplorerNode is not null && !IsBusy);
        ExplainCommand = new RelayCommand(ShowExecutionPlan,
            () => IsConnected && SelectedProfile is not null && SelectedDocument is not null && !string.IsNullOrWhiteSpace(SelectedDocument.Text));
        // Comparison needs at least one profile besides the selected one, hence the count above 1.
        CompareStructuresCommand = new RelayCommand(CompareStructures,
            () => IsConnected && SelectedProfile is not null && Profiles.Count > 1);
        ShowRelationshipsCommand = new RelayCommand(ShowRelationships,
            () => IsConnected && SelectedProfile is not null);
        BackupRestoreCommand = new RelayCommand(ShowBackupRestore,
            () => IsConnected && SelectedProfile is not null);
        ManageRolesCommand = new RelayCommand(ManageRoles,
            () => IsConnected && SelectedProfile is not null);
        GenerateTableSelectCommand = new RelayCommand(() => OpenTableScript(TableSqlScriptKind.Select), CanUseSelectedTable);
        GenerateTableInsertCommand = new RelayCommand(() => OpenTableScript(TableSqlScriptKind.Insert), CanUseSelectedTable);
        GenerateTableUpdateCommand = new RelayCommand(() => OpenTableScript(TableSqlScriptKind.Update), CanUseSelectedTable);
        GenerateTableDeleteCommand = new RelayCommand(() => OpenTableScript(TableSqlScriptKind.Delete), CanUseSelectedTable);
        GenerateTableDropCommand = new RelayCommand(() => OpenTableScript(TableSqlScriptKind.Drop), CanUseSelectedTable);
        CopyQualifiedTableNameCommand = new RelayCommand(CopyQualifiedTableName, CanUseSelectedTable);
        // Guarantees one document exists before any binding reads SelectedDocument; CloseQuery
        // keeps that rule by opening a new one when the last is closed.
        NewQuery();
    }

    /// <summary>
    /// Changing the selection to a profile with another Id while connected drops the explorer tree
    /// and the connection state, because that tree belongs to the old database.
    /// </summary>
    public ConnectionProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Computed before SetProperty overwrites the field; two null values or two instances
            // with the same Id count as no change, so replacing a profile with an equal-Id copy
            // keeps the connection.
            var profileChanged = _selectedProfile?.Id != value?.Id;
            if (!SetProperty(ref _selectedProfile, value))
            {
                return;
            }

            // Only local state is reset; a running explorer load is not cancelled here, which is
            // why LoadExplorerCoreAsync re-checks the profile Id after its await.
            if (profileChanged && IsConnected)
            {
                ExplorerRoots.Clear();
                SelectedExplorerNode = null;
                IsConnected = false;
                StatusText = "Profil gewechselt; stellen Sie die Verbindung neu her.";
                Messages = "Das Verbindungsprofil wurde gewechselt. Die bisherige Datenbankstruktur wurde geschlossen.";
            }

            // The derived labels read the profile, so they are raised after any accepted change,
            // not only after an Id change.
            OnPropertyChanged(nameof(ConnectionLabel));
            OnPropertyChanged(nameof(EnvironmentLabel));
            OnPropertyChanged(nameof(IsProduction));
            NotifyCommandStates();
        }
    }

    public SqlDocumentViewModel? SelectedDocument
    {
        get => _selectedDocument;
        set
        {
            // Save, close, execute and explain commands depend on which document is selected.
            if (SetProperty(ref _selectedDocument, value))
            {
                NotifyCommandStates();
            }
        }
    }

    public QueryResultSet? SelectedResultSet
    {
        get => _selectedResultSet;
        set
        {
            if (SetProperty(ref _selectedResultSet, value))
            {
                // Re-applies the current filter text to the newly selected result, so switching
                // result tabs keeps the same filter and updates the row count text.
                ApplyResultFilter();
                NotifyCommandStates();
            }
        }
    }

    public DatabaseObjectNode? SelectedExplorerNode
    {
        get => _selectedExplorerNode;
        set
        {
            if (!SetProperty(ref _selectedExplorerNode, value))
            {
                return;
            }

            // Details and SQL preview come from the node; with no node the prompt text is restored
            // and the preview emptied, which disables OpenObjectSqlCommand.
            ObjectDetails = value?.Details ?? "Wählen Sie links ein Datenbankobjekt aus.";
            ObjectSql = value?.SqlPreview ?? string.Empty;
            NotifyCommandStates();
        }
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // ConnectionLabel shows connection details only while connected, so it is raised
            // together with the command states.
            if (SetProperty(ref _isConnected, value))
            {
                OnPropertyChanged(nameof(ConnectionLabel));
                NotifyCommandStates();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommandStates();
            }
        }
    }

    public bool IsExecuting
    {
        get => _isExecuting;
        private set
        {
            if (SetProperty(ref _isExecuting, value))
            {
                NotifyCommandStates();
            }
        }
    }

    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }

    public string Messages { get => _messages; private set => SetProperty(ref _messages, value); }

    public string ObjectDetails { get => _objectDetails; private set => SetProperty(ref _objectDetails, value); }

    public string ObjectSql { get => _objectSql; private set => SetProperty(ref _objectSql, value); }

    public string DurationText { get => _durationText; private set => SetProperty(ref _durationText, value); }

    public string RowCountText { get => _rowCountText; private set => SetProperty(ref _rowCountText, value); }

    /// <summary>
    /// Clamps rather than rejects: 0 is stored as 1 and 2,000,000 as 1,000,000.
    /// </summary>
    public int MaximumRows
    {
        get => _maximumRows;
        set => SetProperty(ref _maximumRows, Math.Clamp(value, 1, 1000000));
    }

    public int CommandTimeoutSeconds
    {
        get => _commandTimeoutSeconds;
        // Example: a typed 0 becomes 1 second and 7200 becomes 3600.
        set => SetProperty(ref _commandTimeoutSeconds, Math.Clamp(value, 1, 3600));
    }

    public string ResultFilter
    {
        get => _resultFilter;
        set
        {
            // Every change to the filter text re-filters the selected result immediately.
            if (SetProperty(ref _resultFilter, value))
            {
                ApplyResultFilter();
            }
        }
    }

    /// <summary>
    /// Includes a read-only marker when the profile forbids changes; shows the disconnected text
    /// whenever IsConnected is false, even with a profile selected.
    /// </summary>
    public string ConnectionLabel => IsConnected && SelectedProfile is not null
        ? $"{SelectedProfile.Host}:{SelectedProfile.Port}  ·  {SelectedProfile.Database}  ·  {SelectedProfile.Username}{(SelectedProfile.ReadOnly ? "  ·  NUR LESEN" : string.Empty)}"
        : "Nicht verbunden";

    /// <summary>
    /// A missing profile yields a null Environment, which falls to the discard case.
    /// </summary>
    public string EnvironmentLabel => SelectedProfile?.Environment switch
    {
        DatabaseEnvironment.Produktion => "PRODUKTION",
        DatabaseEnvironment.Test => "TEST",
        DatabaseEnvironment.Entwicklung => "ENTWICKLUNG",
        _ => "KEIN PROFIL"
    };

    public bool IsProduction => SelectedProfile?.Environment == DatabaseEnvironment.Produktion;

    public AsyncRelayCommand NewConnectionCommand { get; }
    public AsyncRelayCommand EditConnectionCommand { get; }
    public AsyncRelayCommand DeleteConnectionCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public AsyncRelayCommand RefreshExplorerCommand { get; }
    public RelayCommand NewQueryCommand { get; }
    public AsyncRelayCommand OpenSqlCommand { get; }
    public AsyncRelayCommand SaveSqlCommand { get; }
    public AsyncRelayCommand SaveSqlAsCommand { get; }
    public RelayCommand CloseQueryCommand { get; }
    public AsyncRelayCommand ExecuteCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand ExportCsvCommand { get; }
    public RelayCommand ExportExcelCommand { get; }
    public RelayCommand OpenObjectSqlCommand { get; }
    public RelayCommand OpenHistoryCommand { get; }
    public RelayCommand ClearResultsCommand { get; }
    public RelayCommand AboutCommand { get; }
    public RelayCommand OpenLogFolderCommand { get; }
    public RelayCommand EditTableDataCommand { get; }
    public AsyncRelayCommand CreateTableCommand { get; }
    public AsyncRelayCommand CreateViewCommand { get; }
    public AsyncRelayCommand GenerateDdlCommand { get; }
    public RelayCommand ExplainCommand { get; }
    public RelayCommand CompareStructuresCommand { get; }
    public RelayCommand ShowRelationshipsCommand { get; }
    public RelayCommand BackupRestoreCommand { get; }
    public RelayCommand ManageRolesCommand { get; }
    public RelayCommand GenerateTableSelectCommand { get; }
    public RelayCommand GenerateTableInsertCommand { get; }
    public RelayCommand GenerateTableUpdateCommand { get; }
    public RelayCommand GenerateTableDeleteCommand { get; }
    public RelayCommand GenerateTableDropCommand { get; }
    public RelayCommand CopyQualifiedTableNameCommand { get; }

    /// <summary>
    /// Startup load; IsBusy disables connecting and refreshing meanwhile and is reset in finally,
    /// while any load exception propagates to the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        StatusText = "Einstellungen werden geladen …";

        try
        {
            foreach (var profile in await _profileStore.LoadAsync())
            {
                Profiles.Add(profile);
            }

            // Picks the first stored profile, or null when none exist; nothing is connected yet,
            // so the setter's disconnect branch cannot trigger.
            SelectedProfile = Profiles.FirstOrDefault();

            foreach (var entry in await _historyService.LoadAsync())
            {
                History.Add(entry);
            }

            StatusText = Profiles.Count == 0 ? "Legen Sie ein Verbindungsprofil an." : "Bereit";
            NotifyCommandStates();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Public so callers other than ExecuteCommand can run SQL; the guards repeat the command's
    /// rule because a direct call skips CanExecute.
    /// </summary>
    public async Task ExecuteSqlAsync(string? sql)
    {
        if (!CanExecuteSql() || string.IsNullOrWhiteSpace(sql) || SelectedProfile is null)
        {
            return;
        }

        // Checked before any state changes, so declining the confirmation leaves the previous
        // results and messages untouched.
        var safety = SqlSafetyAnalyzer.Analyze(sql);
        if (safety.RequiresConfirmation)
        {
            var warningText = string.Join(Environment.NewLine, safety.Warnings.Select(warning => "• " + warning));
            var confirmed = MessageDialog.Confirm(
                "Kritischen SQL-Befehl ausführen?",
                "Die Abfrage kann Daten oder die Datenbankstruktur verändern. Prüfen Sie Verbindung und SQL sorgfältig.",
                warningText);
            if (!confirmed)
            {
                return;
            }
        }

        // Captured so history and error formatting refer to the profile the query ran on, even if
        // the selection changes during the await.
        var profile = SelectedProfile;
        // Stored both locally and in the shared field: the field lets CancelOperation reach it,
        // the local lets finally dispose exactly this instance.
        var cancellation = _operationCancellation = new CancellationTokenSource();
        IsExecuting = true;
        StatusText = "SQL wird ausgeführt …";
        // Previous results are cleared before running, so a failed or cancelled query leaves an
        // empty grid; SelectedResultSet is nulled before the filter is reset, so ApplyResultFilter
        // returns early instead of touching old rows.
        ResultSets.Clear();
        SelectedResultSet = null;
        ResultFilter = string.Empty;
        Messages = string.Empty;
        var startedAt = DateTimeOffset.Now;

        try
        {
            var execution = await _databaseService.ExecuteAsync(profile, sql, MaximumRows, CommandTimeoutSeconds, cancellation.Token);
            foreach (var set in execution.ResultSets)
            {
                ResultSets.Add(set);
            }

            // Selecting the first set applies the empty filter and sets its row count, which the
            // total below then replaces.
            SelectedResultSet = ResultSets.FirstOrDefault();
            Messages = string.Join(Environment.NewLine, execution.Messages);
            DurationText = FormatDuration(execution.Duration);
            // Counts across all result sets; sets of 10 and 5 rows give "15 Zeilen", with N0
            // adding the culture's thousands separator.
            var totalRows = ResultSets.Sum(set => set.RowCount);
            RowCountText = $"{totalRows:N0} Zeilen";
            StatusText = execution.WasTruncated
                ? "Abfrage beendet; Anzeige wurde begrenzt."
                : "Abfrage erfolgreich ausgeführt.";
            // Success uses the duration measured by the service; the failure paths below measure
            // from startedAt instead.
            await AddHistoryAsync(profile, sql, startedAt, execution.Duration, true, null);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Abfrage abgebrochen.";
            Messages = "Die Ausführung wurde durch den Benutzer abgebrochen.";
            // Cancellation is recorded as an unsuccessful history entry; DurationText keeps its
            // previous value here.
            await AddHistoryAsync(profile, sql, startedAt, DateTimeOffset.Now - startedAt, false, "Abgebrochen");
        }
        catch (Exception exception)
        {
            LogService.Error("SQL-Ausführung fehlgeschlagen.", exception);
            var error = PostgreSqlErrorFormatter.Format(exception, profile);
            var friendly = error.Message;
            // Shows the readable message first and the full exception text below it for diagnosis.
            Messages = friendly + Environment.NewLine + Environment.NewLine + exception;
            StatusText = "SQL-Ausführung fehlgeschlagen.";
            DurationText = FormatDuration(DateTimeOffset.Now - startedAt);
            await AddHistoryAsync(profile, sql, startedAt, DateTimeOffset.Now - startedAt, false, friendly);
            MessageDialog.ShowError("SQL-Fehler", friendly, exception.ToString(), error.Recommendation);
        }
        finally
        {
            IsExecuting = false;
            // A later operation may have replaced the shared source; clearing only when it is
            // still ours avoids detaching the newer one, while our own source is always disposed.
            if (_operationCancellation == cancellation)
            {
                _operationCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Below one second shows whole milliseconds, otherwise seconds with two decimals: 0.25 s gives
    /// "250 ms", 1.5 s gives "1.50 s", using the culture's separators.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        return duration.TotalSeconds < 1
            ? $"{duration.TotalMilliseconds:N0} ms"
            : $"{duration.TotalSeconds:N2} s";
    }

    /// <summary>
    /// Edits a fresh profile in a modal dialog; on confirmation the dialog's Profile is added and
    /// selected before the full list is saved.
    /// </summary>
    private async Task NewConnectionAsync()
    {
        var profile = new ConnectionProfile();
        var dialog = new Dialogs.ConnectionDialog(profile)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Profiles.Add(dialog.Profile);
        SelectedProfile = dialog.Profile;
        await _profileStore.SaveAsync(Profiles);
        NotifyCommandStates();
        StatusText = "Verbindungsprofil angelegt.";
    }

    /// <summary>
    /// Copies the dialog's values into the existing instance so Profiles keeps the same object; the
    /// SelectedProfile setter does not fire for an unchanged reference, so the labels are raised by
    /// hand.
    /// </summary>
    private async Task EditConnectionAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var dialog = new Dialogs.ConnectionDialog(SelectedProfile)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Read before saving; an edited connection is disconnected afterwards so the next connect
        // uses the new settings.
        var changedActiveConnection = IsConnected;

        SelectedProfile.CopyFrom(dialog.Profile);
        NotifySelectedProfileChanged();
        await _profileStore.SaveAsync(Profiles);
        if (changedActiveConnection)
        {
            Disconnect();
        }
        StatusText = "Verbindungsprofil gespeichert.";
    }

    /// <summary>
    /// Asks for confirmation, disconnects if needed and then removes the profile; the next profile
    /// becomes selected, or null when the list is empty.
    /// </summary>
    private async Task DeleteConnectionAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        if (!MessageDialog.Confirm(
                "Verbindungsprofil löschen?",
                $"Das Profil „{SelectedProfile.Name}“ wird entfernt. Die Datenbank selbst bleibt unverändert."))
        {
            return;
        }

        // Kept so the removal still targets the confirmed profile after Disconnect runs.
        var selected = SelectedProfile;
        if (IsConnected)
        {
            Disconnect();
        }
        Profiles.Remove(selected);
        // IsConnected is already false at this point, so the setter's own reset branch does not
        // run again.
        SelectedProfile = Profiles.FirstOrDefault();
        await _profileStore.SaveAsync(Profiles);
        StatusText = "Verbindungsprofil gelöscht.";
        NotifyCommandStates();
    }

    /// <summary>
    /// Opens the profile dialog when no password is stored; cancelling it aborts the connect,
    /// confirming it saves the completed profile before loading the explorer.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(SelectedProfile.Password))
        {
            var dialog = new Dialogs.ConnectionDialog(SelectedProfile)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            SelectedProfile.CopyFrom(dialog.Profile);
            NotifySelectedProfileChanged();
            await _profileStore.SaveAsync(Profiles);
        }

        await LoadExplorerCoreAsync("Verbindung wird hergestellt …");
    }

    private async Task RefreshExplorerAsync()
    {
        await LoadExplorerCoreAsync("Datenbankstruktur wird aktualisiert …");
    }

    /// <summary>
    /// Shared by connect, refresh and post-DDL refresh: loads the explorer tree for the selected
    /// profile and marks the view connected only after the tree has arrived.
    /// </summary>
    private async Task LoadExplorerCoreAsync(string status)
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var profile = SelectedProfile;
        // Publishes its source in the shared field, so CancelCommand can stop a slow connection
        // attempt.
        var cancellation = _operationCancellation = new CancellationTokenSource();
        IsBusy = true;
        StatusText = status;

        try
        {
            var roots = await _databaseService.LoadExplorerAsync(profile, cancellation.Token);
            // The user may have picked another profile during the load; the loaded tree is then
            // discarded instead of shown under the wrong connection.
            if (SelectedProfile?.Id != profile.Id)
            {
                StatusText = "Profil gewechselt; stellen Sie die Verbindung neu her.";
                return;
            }

            ExplorerRoots.Clear();
            foreach (var root in roots)
            {
                ExplorerRoots.Add(root);
            }

            // Set only after the roots are in place, so commands enabled by IsConnected never see
            // an empty tree.
            IsConnected = true;
            StatusText = "Verbunden; Datenbankstruktur geladen.";
            Messages = $"Verbindung zu {profile.Host}/{profile.Database} hergestellt.\nSSL-Modus: {profile.SslMode}\nNur-Lesen: {(profile.ReadOnly ? "Ja" : "Nein")}";
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves IsConnected and the current tree as they were, so a cancelled
            // refresh keeps the previous tree.
            StatusText = "Verbindungsaufbau abgebrochen.";
        }
        catch (Exception exception)
        {
            // Any other failure is logged, explained with the formatter's message and
            // recommendation, and marks the view disconnected.
            IsConnected = false;
            LogService.Error("Verbindungsaufbau fehlgeschlagen.", exception);
            var error = PostgreSqlErrorFormatter.Format(exception, profile);
            MessageDialog.ShowError(
                "Verbindung fehlgeschlagen",
                error.Message,
                exception.ToString(),
                error.Recommendation);
            StatusText = "Verbindung fehlgeschlagen.";
        }
        finally
        {
            // Same ownership rule for the shared cancellation source as in ExecuteSqlAsync.
            IsBusy = false;
            if (_operationCancellation == cancellation)
            {
                _operationCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Resets only local state; clearing SelectedExplorerNode also restores the details prompt and
    /// empties the SQL preview.
    /// </summary>
    private void Disconnect()
    {
        ExplorerRoots.Clear();
        IsConnected = false;
        SelectedExplorerNode = null;
        StatusText = "Verbindung getrennt.";
        Messages = "Die Verbindung wurde getrennt.";
    }

    /// <summary>
    /// Opens a sample query that reports database, user and server version; IsDirty is false so
    /// closing it untouched asks nothing.
    /// </summary>
    private void NewQuery()
    {
        var document = new SqlDocumentViewModel(
            $"Abfrage {_queryNumber++}",
            "-- PostgreSQL Studio 0.2.5\r\nSELECT\r\n    current_database() AS datenbank,\r\n    current_user AS benutzer,\r\n    version() AS version;\r\n")
        {
            IsDirty = false
        };

        Documents.Add(document);
        SelectedDocument = document;
    }

    /// <summary>
    /// Loads the whole chosen file into a new document titled with the file name; FilePath is set
    /// so a later Save writes back without asking.
    /// </summary>
    private async Task OpenSqlAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "SQL-Skript öffnen",
            Filter = "SQL-Skripte (*.sql)|*.sql|Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var text = await File.ReadAllTextAsync(dialog.FileName);
        var document = new SqlDocumentViewModel(Path.GetFileName(dialog.FileName), text)
        {
            FilePath = dialog.FileName,
            IsDirty = false
        };
        Documents.Add(document);
        SelectedDocument = document;
        StatusText = $"SQL-Skript geöffnet: {dialog.FileName}";
    }

    /// <summary>
    /// Asks for a file name on "save as" or when the document has none; otherwise overwrites its
    /// known path.
    /// </summary>
    private async Task SaveSqlAsync(bool saveAs)
    {
        if (SelectedDocument is null)
        {
            return;
        }

        var fileName = SelectedDocument.FilePath;
        if (saveAs || string.IsNullOrWhiteSpace(fileName))
        {
            // Suggested name adds ".sql" unless the title already ends with it in any case:
            // "Abfrage 3" becomes "Abfrage 3.sql", "report.SQL" stays as is.
            var dialog = new SaveFileDialog
            {
                Title = "SQL-Skript speichern",
                Filter = "SQL-Skript (*.sql)|*.sql",
                FileName = SelectedDocument.Title.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
                    ? SelectedDocument.Title
                    : SelectedDocument.Title + ".sql",
                AddExtension = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            fileName = dialog.FileName;
        }

        // Writes UTF-8 without a byte order mark; path, title and dirty flag change only after the
        // write finished without throwing.
        await File.WriteAllTextAsync(fileName, SelectedDocument.Text, new System.Text.UTF8Encoding(false));
        SelectedDocument.FilePath = fileName;
        SelectedDocument.Title = Path.GetFileName(fileName);
        SelectedDocument.IsDirty = false;
        StatusText = $"SQL-Skript gespeichert: {fileName}";
    }

    /// <summary>
    /// Closes a document after confirming unsaved changes; a document not in Documents is ignored.
    /// </summary>
    private void CloseQuery(SqlDocumentViewModel? document)
    {
        if (document is null)
        {
            return;
        }

        if (document.IsDirty && !MessageDialog.Confirm(
                "Abfrage schließen?",
                $"„{document.Title}“ enthält nicht gespeicherte Änderungen."))
        {
            return;
        }

        var index = Documents.IndexOf(document);
        if (index < 0)
        {
            return;
        }

        var wasSelected = ReferenceEquals(SelectedDocument, document);
        Documents.RemoveAt(index);
        // Closing the last document opens a new one, keeping at least one document open.
        if (Documents.Count == 0)
        {
            NewQuery();
        }
        else if (wasSelected)
        {
            // Selects the neighbour to the left: closing index 2 of four selects index 1; closing
            // index 0 clamps -1 to 0, the new first document. A closed unselected document leaves
            // the selection alone.
            SelectedDocument = Documents[Math.Clamp(index - 1, 0, Documents.Count - 1)];
        }
        // Raised explicitly because the selection may not have changed, so no setter would refresh
        // it.
        CloseQueryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Signals whichever operation last published its source; with none running the field is null
    /// and nothing happens.
    /// </summary>
    private void CancelOperation()
    {
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// Exports the selected result set to a CSV file whose suggested name carries the current local
    /// time as yyyyMMdd-HHmmss.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        if (SelectedResultSet is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Ergebnis als CSV exportieren",
            Filter = "CSV-Datei (*.csv)|*.csv",
            FileName = $"PostgreSQL-Ergebnis-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            AddExtension = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await _exportService.ExportCsvAsync(SelectedResultSet, dialog.FileName);
        StatusText = $"CSV exportiert: {dialog.FileName}";
    }

    /// <summary>
    /// Same flow as the CSV export, but the Excel export service call is synchronous.
    /// </summary>
    private void ExportExcel()
    {
        if (SelectedResultSet is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Ergebnis nach Excel exportieren",
            Filter = "Excel-Arbeitsmappe (*.xlsx)|*.xlsx",
            FileName = $"PostgreSQL-Ergebnis-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx",
            AddExtension = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _exportService.ExportExcel(SelectedResultSet, dialog.FileName);
        StatusText = $"Excel-Datei exportiert: {dialog.FileName}";
    }

    /// <summary>
    /// Opens the current SQL preview as a new, unmodified document titled "Objekt" plus the next
    /// number.
    /// </summary>
    private void OpenObjectSql()
    {
        if (string.IsNullOrWhiteSpace(ObjectSql))
        {
            return;
        }

        var document = new SqlDocumentViewModel($"Objekt {_queryNumber++}", ObjectSql)
        {
            IsDirty = false
        };
        Documents.Add(document);
        SelectedDocument = document;
    }

    /// <summary>
    /// Generates a script of the chosen kind for the selected table and opens it as a new document;
    /// generator errors are shown in a dialog.
    /// </summary>
    private void OpenTableScript(TableSqlScriptKind kind)
    {
        var node = SelectedExplorerNode;
        if (node is null || !node.IsTable)
        {
            return;
        }

        try
        {
            var sql = TableSqlScriptGenerator.Generate(node, kind);
            // The label serves both the document title and the status text; an unknown kind falls
            // back to "SQL".
            var operation = kind switch
            {
                TableSqlScriptKind.Select => "SELECT",
                TableSqlScriptKind.Insert => "INSERT",
                TableSqlScriptKind.Update => "UPDATE",
                TableSqlScriptKind.Delete => "DELETE",
                TableSqlScriptKind.Drop => "DROP",
                _ => "SQL"
            };
            var document = new SqlDocumentViewModel($"{operation} {node.Name}", sql)
            {
                IsDirty = false
            };
            Documents.Add(document);
            SelectedDocument = document;
            StatusText = $"{operation}-Skript für {node.SchemaName}.{node.ObjectName} wurde erzeugt.";
        }
        catch (Exception exception)
        {
            MessageDialog.ShowError(
                "SQL-Skript konnte nicht erzeugt werden",
                exception.Message,
                exception.ToString());
        }
    }

    /// <summary>
    /// Copies the generator's qualified name of the selected table to the clipboard; clipboard or
    /// generator errors are shown in a dialog.
    /// </summary>
    private void CopyQualifiedTableName()
    {
        var node = SelectedExplorerNode;
        if (node is null || !node.IsTable)
        {
            return;
        }

        try
        {
            var qualifiedName = TableSqlScriptGenerator.GetQualifiedName(node);
            System.Windows.Clipboard.SetText(qualifiedName);
            StatusText = "Tabellenname kopiert: " + qualifiedName;
        }
        catch (Exception exception)
        {
            MessageDialog.ShowError(
                "Tabellenname konnte nicht kopiert werden",
                exception.Message,
                exception.ToString());
        }
    }

    /// <summary>
    /// Opens the data editor modally for the selected node, sharing the database service.
    /// </summary>
    private void EditTableData()
    {
        if (SelectedProfile is null || SelectedExplorerNode is null)
        {
            return;
        }

        new Dialogs.DataEditorDialog(SelectedProfile, SelectedExplorerNode, _databaseService).ShowDialog();
    }

    /// <summary>
    /// Creates a table through a dialog, then confirms the generated DDL once more before it runs.
    /// </summary>
    private async Task CreateTableAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        // Uses the selected node's schema; with no node, or a node without schema, "public" is
        // used.
        var schema = SelectedExplorerNode?.SchemaName ?? "public";
        var dialog = new Dialogs.CreateTableDialog(_databaseService, schema);
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!MessageDialog.Confirm("Tabelle anlegen?", "Das folgende DDL wird in der aktiven Datenbank ausgeführt.", dialog.ResultSql))
        {
            return;
        }

        await ExecuteDdlAndRefreshAsync(dialog.ResultSql, "Tabelle wurde angelegt.");
    }

    /// <summary>
    /// Same flow as table creation, using the view dialog.
    /// </summary>
    private async Task CreateViewAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var schema = SelectedExplorerNode?.SchemaName ?? "public";
        var dialog = new Dialogs.CreateViewDialog(_databaseService, schema);
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!MessageDialog.Confirm("View anlegen?", "Das folgende DDL wird in der aktiven Datenbank ausgeführt.", dialog.ResultSql))
        {
            return;
        }

        await ExecuteDdlAndRefreshAsync(dialog.ResultSql, "View wurde angelegt.");
    }

    /// <summary>
    /// Runs a DDL statement and then reloads the explorer; the reload reports its own failures, so
    /// the catch here handles the DDL step.
    /// </summary>
    private async Task ExecuteDdlAndRefreshAsync(string sql, string successMessage)
    {
        if (SelectedProfile is null)
        {
            return;
        }

        var profile = SelectedProfile;
        try
        {
            IsBusy = true;
            StatusText = "Datenbankobjekt wird angelegt …";
            // This call receives no cancellation token, so CancelCommand cannot stop the DDL
            // itself, only the refresh that follows.
            await _databaseService.ExecuteNonQueryAsync(profile, sql);
            Messages = sql;
            StatusText = successMessage;
            // The refresh runs while IsBusy is already set; LoadExplorerCoreAsync clears IsBusy in
            // its own finally before returning here.
            await LoadExplorerCoreAsync("Datenbankstruktur wird aktualisiert …");
        }
        catch (Exception exception)
        {
            LogService.Error("DDL-Ausführung fehlgeschlagen.", exception);
            var error = PostgreSqlErrorFormatter.Format(exception, profile);
            MessageDialog.ShowError(
                "Datenbankobjekt konnte nicht angelegt werden",
                error.Message,
                exception.ToString(),
                error.Recommendation);
            StatusText = "DDL-Ausführung fehlgeschlagen.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the service for the selected object's DDL and opens it as a new document; an empty
    /// result gives a warning instead.
    /// </summary>
    private async Task GenerateDdlAsync()
    {
        if (SelectedProfile is null || SelectedExplorerNode is null)
        {
            return;
        }

        var profile = SelectedProfile;
        var node = SelectedExplorerNode;
        try
        {
            IsBusy = true;
            StatusText = "DDL wird erzeugt …";
            var ddl = await _databaseService.GenerateDdlAsync(profile, node);
            if (string.IsNullOrWhiteSpace(ddl))
            {
                MessageDialog.ShowWarning(
                    "Kein DDL verfügbar",
                    "Für das ausgewählte Objekt konnte kein DDL erzeugt werden.");
                return;
            }

            var document = new SqlDocumentViewModel($"DDL {node.Name}", ddl)
            {
                IsDirty = false
            };
            Documents.Add(document);
            SelectedDocument = document;
            // Also replaces the preview, so OpenObjectSqlCommand afterwards opens the generated
            // DDL.
            ObjectSql = ddl;
            StatusText = "DDL wurde erzeugt.";
        }
        catch (Exception exception)
        {
            var error = PostgreSqlErrorFormatter.Format(exception, profile);
            MessageDialog.ShowError(
                "DDL konnte nicht erzeugt werden",
                error.Message,
                exception.ToString(),
                error.Recommendation);
        }
        finally
        {
            // Runs on the early return for empty DDL too, so IsBusy cannot stay set.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Passes the editor text as it is at click time to the plan dialog.
    /// </summary>
    private void ShowExecutionPlan()
    {
        if (SelectedProfile is null || SelectedDocument is null)
        {
            return;
        }

        new Dialogs.QueryPlanDialog(SelectedProfile, SelectedDocument.Text, _databaseService).ShowDialog();
    }

    /// <summary>
    /// The comparison dialog gets the whole profile list to choose a second side from.
    /// </summary>
    private void CompareStructures()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        new Dialogs.SchemaCompareDialog(SelectedProfile, Profiles, _databaseService).ShowDialog();
    }

    private void ShowRelationships()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        new Dialogs.RelationshipsDialog(SelectedProfile, _databaseService).ShowDialog();
    }

    private void ShowBackupRestore()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        new Dialogs.BackupRestoreDialog(SelectedProfile).ShowDialog();
    }

    private void ManageRoles()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        new Dialogs.RoleManagementDialog(SelectedProfile, _databaseService).ShowDialog();
    }

    /// <summary>
    /// Opens the stored SQL of a history entry as a new document; a missing or wrong-typed
    /// parameter is ignored.
    /// </summary>
    private void OpenHistory(QueryHistoryEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        var document = new SqlDocumentViewModel($"Verlauf {_queryNumber++}", entry.Sql)
        {
            IsDirty = false
        };
        Documents.Add(document);
        SelectedDocument = document;
    }

    /// <summary>
    /// Resets the result area to its startup state; SelectedResultSet is nulled before the filter
    /// is cleared, so no old rows get re-filtered.
    /// </summary>
    private void ClearResults()
    {
        ResultSets.Clear();
        SelectedResultSet = null;
        RowCountText = "0 Zeilen";
        DurationText = "–";
        Messages = "Ergebnisanzeige geleert.";
        ResultFilter = string.Empty;
    }

    /// <summary>
    /// Builds a row filter on the selected result's rows that keeps rows where any column,
    /// converted to text, contains the filter text; an empty filter or missing table shows all
    /// rows.
    /// </summary>
    private void ApplyResultFilter()
    {
        var resultSet = SelectedResultSet;
        if (resultSet is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ResultFilter))
        {
            resultSet.Rows.RowFilter = string.Empty;
            RowCountText = $"{resultSet.RowCount:N0} Zeilen";
            return;
        }

        var table = resultSet.Rows.Table;
        if (table is null)
        {
            resultSet.Rows.RowFilter = string.Empty;
            RowCountText = $"{resultSet.RowCount:N0} Zeilen";
            return;
        }

        // Escapes for the filter expression: quotes are doubled for the string literal, and [, %
        // and * are wrapped in brackets so LIKE treats them as plain characters. "[" is handled
        // first so the brackets added for % and * are not escaped again; "50%" becomes "50[%]".
        var escapedValue = ResultFilter
            .Replace("'", "''")
            .Replace("[", "[[]")
            .Replace("%", "[%]")
            .Replace("*", "[*]");

        // Column names are bracketed with "]" doubled; filter "ab" over columns id and name gives
        // CONVERT([id], 'System.String') LIKE '%ab%' OR CONVERT([name], 'System.String') LIKE
        // '%ab%'.
        var filters = table.Columns.Cast<System.Data.DataColumn>()
            .Select(column => $"CONVERT([{column.ColumnName.Replace("]", "]]")}], 'System.String') LIKE '%{escapedValue}%'");

        try
        {
            resultSet.Rows.RowFilter = string.Join(" OR ", filters);
            // Shows visible against total rows, for example "3 von 10 Zeilen".
            RowCountText = $"{resultSet.Rows.Count:N0} von {resultSet.RowCount:N0} Zeilen";
        }
        catch (System.Data.EvaluateException exception)
        {
            resultSet.Rows.RowFilter = string.Empty;
            RowCountText = $"{resultSet.RowCount:N0} Zeilen";
            StatusText = $"Filter konnte nicht angewendet werden: {exception.Message}";
        }
    }

    /// <summary>
    /// Creates the log directory if needed and lets the shell open it.
    /// </summary>
    private static void OpenLogFolder()
    {
        AppPaths.EnsureCreated();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = AppPaths.LogDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Does not check IsBusy, so a query can run while the explorer is loading.
    /// </summary>
    private bool CanExecuteSql()
    {
        return IsConnected && !IsExecuting && SelectedDocument is not null;
    }

    private bool CanUseSelectedTable()
    {
        // True only for a selected table node while connected and idle.
        return IsConnected
            && SelectedProfile is not null
            && SelectedExplorerNode?.IsTable == true
            && !IsBusy
            && !IsExecuting;
    }

    /// <summary>
    /// Comparing with false also rejects a null profile, since null == false is false.
    /// </summary>
    private bool CanChangeDatabase()
    {
        return IsConnected
            && SelectedProfile?.ReadOnly == false
            && !IsBusy
            && !IsExecuting;
    }

    /// <summary>
    /// Records one execution at the top of the in-memory history and persists it; saving errors are
    /// only logged, so a query result is never lost to a history failure.
    /// </summary>
    private async Task AddHistoryAsync(ConnectionProfile profile, string sql, DateTimeOffset startedAt, TimeSpan duration, bool successful, string? error)
    {
        var entry = new QueryHistoryEntry
        {
            ExecutedAt = startedAt,
            ProfileName = profile.Name,
            Database = profile.Database,
            Sql = sql.Length <= 50000 ? sql : sql[..50000],
            DurationMilliseconds = (long)duration.TotalMilliseconds,
            Successful = successful,
            Error = error
        };

        History.Insert(0, entry);
        // Drops the oldest entries from the end until the list fits the service's maximum.
        while (History.Count > QueryHistoryService.MaximumEntries)
        {
            History.RemoveAt(History.Count - 1);
        }

        try
        {
            await _historyService.AddAsync(entry);
        }
        catch (Exception exception)
        {
            LogService.Error("Abfrageverlauf konnte nicht gespeichert werden.", exception);
        }
    }

    /// <summary>
    /// Refreshes every command that has a can-execute predicate; a command with a predicate that is
    /// missing from this list keeps its old enabled state until it is notified some other way.
    /// </summary>
    private void NotifyCommandStates()
    {
        EditConnectionCommand.NotifyCanExecuteChanged();
        DeleteConnectionCommand.NotifyCanExecuteChanged();
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        RefreshExplorerCommand.NotifyCanExecuteChanged();
        CloseQueryCommand.NotifyCanExecuteChanged();
        SaveSqlCommand.NotifyCanExecuteChanged();
        SaveSqlAsCommand.NotifyCanExecuteChanged();
        ExecuteCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportExcelCommand.NotifyCanExecuteChanged();
        OpenObjectSqlCommand.NotifyCanExecuteChanged();
        ClearResultsCommand.NotifyCanExecuteChanged();
        EditTableDataCommand.NotifyCanExecuteChanged();
        CreateTableCommand.NotifyCanExecuteChanged();
        CreateViewCommand.NotifyCanExecuteChanged();
        GenerateDdlCommand.NotifyCanExecuteChanged();
        ExplainCommand.NotifyCanExecuteChanged();
        CompareStructuresCommand.NotifyCanExecuteChanged();
        ShowRelationshipsCommand.NotifyCanExecuteChanged();
        BackupRestoreCommand.NotifyCanExecuteChanged();
        ManageRolesCommand.NotifyCanExecuteChanged();
        GenerateTableSelectCommand.NotifyCanExecuteChanged();
        GenerateTableInsertCommand.NotifyCanExecuteChanged();
        GenerateTableUpdateCommand.NotifyCanExecuteChanged();
        GenerateTableDeleteCommand.NotifyCanExecuteChanged();
        GenerateTableDropCommand.NotifyCanExecuteChanged();
        CopyQualifiedTableNameCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Raises the profile-derived labels when the selected profile is changed in place, where the
    /// SelectedProfile setter does not run.
    /// </summary>
    private void NotifySelectedProfileChanged()
    {
        OnPropertyChanged(nameof(ConnectionLabel));
        OnPropertyChanged(nameof(EnvironmentLabel));
        OnPropertyChanged(nameof(IsProduction));
    }
}
