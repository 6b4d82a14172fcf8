using Npgsql;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;
using static PostgreSqlStudio.Tests.TestServer;

namespace PostgreSqlStudio.Tests;

public class PostgreSqlErrorFormatterTests
{
    /// <summary>
    /// Roles exist across the whole server, so the name gets a random suffix.
    /// </summary>
    private static readonly string Reader = "studio_leser_" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A static Lazy creates the database once, on first use. Every case of the theory and the
    /// other tests here then share it, since each test gets a new class instance.
    /// </summary>
    private static readonly Lazy<Task<ConnectionProfile>> Database = new(() => CreateDatabaseAsync($"""
        CREATE TABLE zahlen (n int PRIMARY KEY, m int);
        CREATE TABLE verweise (n int REFERENCES zahlen);
        INSERT INTO zahlen VALUES (1, 1);
        CREATE ROLE {Reader};
        """));

    /// <summary>
    /// Errors without their own German text fall back to the SQLSTATE plus the server message, as
    /// the division-by-zero case expects.
    /// </summary>
    [Theory]
    [InlineData("SELEC 1", "Syntaxfehler an Position 1: ")]
    [InlineData("SELECT * FROM fehlt", "Tabelle oder View nicht gefunden: ")]
    [InlineData("SELECT fehlt FROM zahlen", "Spalte nicht gefunden: ")]
    [InlineData("INSERT INTO zahlen VALUES (1, 2)", "Eindeutigkeit verletzt (zahlen_pkey): Key (n)=(1) already exists.")]
    [InlineData("INSERT INTO verweise VALUES (99)", "Fremdschlüssel verletzt (verweise_n_fkey): ")]
    [InlineData("INSERT INTO zahlen VALUES (NULL, 1)", "Die Spalte „n“ darf nicht leer sein.")]
    [InlineData("SET ROLE {0}; SELECT * FROM zahlen", "Keine Berechtigung: ")]
    [InlineData("SET statement_timeout = 50; SELECT pg_sleep(5)", "Zeitüberschreitung")]
    [InlineData("SELECT 1 / 0", "22012: division by zero")]
    public async Task ServerErrorsGetGermanMessages(string sql, string expected)
    {
        var profile = await Database.Value;

        // {0} in the SET ROLE case becomes Reader, a role with no privilege on zahlen.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Service.ExecuteAsync(profile, string.Format(sql, Reader), 10, 30, CancellationToken.None));

        Assert.StartsWith(expected, PostgreSqlErrorFormatter.Format(error, profile).Message);
    }

    [Fact]
    public async Task ConnectionErrorsNameWhatToCheck()
    {
        var wrongPassword = Profile();
        wrongPassword.Password = "falsch";
        var unknownDatabase = Profile("gibt_es_nicht");
        var closedPort = Profile();
        // Nothing listens on port 1, so the connection cannot be made at all.
        closedPort.Port = 1;
        var sslRequired = Profile();
        // Profile() normally disables SSL; requiring it here must fail with the SSL message.
        sslRequired.SslMode = SslMode.Require;

        var message = await FormatAsync(wrongPassword);
        Assert.Equal($"Anmeldung fehlgeschlagen: Benutzername oder Passwort für „{wrongPassword.Username}“ ist falsch.", message.Message);
        Assert.Equal("Die Datenbank „gibt_es_nicht“ existiert nicht.", (await FormatAsync(unknownDatabase)).Message);
        Assert.Equal($"Der Server {closedPort.Host}:1 ist nicht erreichbar.", (await FormatAsync(closedPort)).Message);
        Assert.StartsWith("Die SSL-Verbindung wurde nicht aufgebaut", (await FormatAsync(sslRequired)).Message);
    }

    [Fact]
    public async Task ReadOnlyTimeoutAndCancelAreToldApart()
    {
        var profile = await Database.Value;
        var readOnly = profile.Clone();
        readOnly.ReadOnly = true;
        // The token fires after 300 ms, long before the five-second sleep ends.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var written = await Assert.ThrowsAnyAsync<Exception>(() => Service.ExecuteAsync(readOnly, "DELETE FROM verweise", 10, 30, CancellationToken.None));
        // Here the fourth argument is 1 instead of 30, so the sleep must be reported as a timeout,
        // not as a cancellation.
        var timedOut = await Assert.ThrowsAnyAsync<Exception>(() => Service.ExecuteAsync(profile, "SELECT pg_sleep(5)", 10, 1, CancellationToken.None));
        var cancelled = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Service.ExecuteAsync(profile, "SELECT pg_sleep(5)", 10, 30, cancellation.Token));

        // For a read-only profile, the advice names the profile instead of the raw server error.
        Assert.Contains($"Das Profil „{readOnly.Name}“ ist auf Nur-Lesen eingestellt.", PostgreSqlErrorFormatter.Format(written, readOnly).Recommendation);
        Assert.StartsWith("Zeitüberschreitung", PostgreSqlErrorFormatter.Format(timedOut, profile).Message);
        Assert.Equal("Der Vorgang wurde abgebrochen.", PostgreSqlErrorFormatter.Format(cancelled, profile).Message);
    }

    private static async Task<PostgreSqlErrorPresentation> FormatAsync(ConnectionProfile profile)
    {
        var error = await Assert.ThrowsAnyAsync<Exception>(() => Service.TestConnectionAsync(profile));
        return PostgreSqlErrorFormatter.Format(error, profile);
    }
}
