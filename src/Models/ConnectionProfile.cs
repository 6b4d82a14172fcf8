/*
 * Holds the settings for one PostgreSQL connection as an observable object, defaulting to
 * localhost:5432 with the postgres database and user and SSL mode Require. Each editable setting
 * raises change notifications through SetProperty. Password and DisplayName are left out of JSON
 * serialization, while ProtectedPassword is a plain property that is serialized. Clone makes an
 * independent copy with the same Id, and CopyFrom writes values into an existing instance.
 */
using System.Text.Json.Serialization;
using Npgsql;
using PostgreSqlStudio.ViewModels;

namespace PostgreSqlStudio.Models;

public sealed class ConnectionProfile : ObservableObject
{
    private string _name = "Neue Verbindung";
    private string _host = "localhost";
    private int _port = 5432;
    private string _database = "postgres";
    private string _username = "postgres";
    private string _password = string.Empty;
    private SslMode _sslMode = SslMode.Require;
    private bool _rememberPassword;
    private bool _readOnly;
    private DatabaseEnvironment _environment = DatabaseEnvironment.Unknown;

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get => _name; set => SetProperty(ref _name, value); }

    public string Host { get => _host; set => SetProperty(ref _host, value); }

    public int Port { get => _port; set => SetProperty(ref _port, value); }

    public string Database { get => _database; set => SetProperty(ref _database, value); }

    public string Username { get => _username; set => SetProperty(ref _username, value); }

    [JsonIgnore]
    public string Password { get => _password; set => SetProperty(ref _password, value); }

    /// <summary>
    /// A plain auto-property with no change notification, unlike the other settings.
    /// </summary>
    public string? ProtectedPassword { get; set; }

    public SslMode SslMode { get => _sslMode; set => SetProperty(ref _sslMode, value); }

    public bool RememberPassword { get => _rememberPassword; set => SetProperty(ref _rememberPassword, value); }

    public bool ReadOnly { get => _readOnly; set => SetProperty(ref _readOnly, value); }

    public DatabaseEnvironment Environment { get => _environment; set => SetProperty(ref _environment, value); }

    /// <summary>
    /// Computed from Name, Host and Database, so it has no setter that would raise its own change
    /// notification.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => $"{Name}  ·  {Host}/{Database}";

    public ConnectionProfile Clone()
    {
        // The copy keeps the same Id and also carries the in-memory Password.
        return new ConnectionProfile
        {
            Id = Id,
            Name = Name,
            Host = Host,
            Port = Port,
            Database = Database,
            Username = Username,
            Password = Password,
            ProtectedPassword = ProtectedPassword,
            SslMode = SslMode,
            RememberPassword = RememberPassword,
            ReadOnly = ReadOnly,
            Environment = Environment
        };
    }

    /// <summary>
    /// Copies every setting except Id, so this instance keeps its own identity.
    /// </summary>
    public void CopyFrom(ConnectionProfile source)
    {
        Name = source.Name;
        Host = source.Host;
        Port = source.Port;
        Database = source.Database;
        Username = source.Username;
        Password = source.Password;
        ProtectedPassword = source.ProtectedPassword;
        SslMode = source.SslMode;
        RememberPassword = source.RememberPassword;
        ReadOnly = source.ReadOnly;
        Environment = source.Environment;
        // Raised explicitly because DisplayName is computed and is never set, so its change is not
        // reported otherwise.
        OnPropertyChanged(nameof(DisplayName));
    }
}
