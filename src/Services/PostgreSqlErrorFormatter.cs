/*
 * Turns an exception from a database operation into a German message plus an optional hint, naming
 * host, port, user or database from the profile when one is given. Format checks causes in a fixed
 * order. A PostgresException anywhere in the inner-exception chain wins and is mapped by its
 * SQLSTATE in FormatServerError. After that come cancellation, timeout, SSL and socket failures.
 * Otherwise the exception's own message is shown without a hint. Find walks the InnerException
 * chain to locate a cause of a given type.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using Npgsql;
using PostgreSqlStudio.Models;

namespace PostgreSqlStudio.Services;

/// <summary>
/// Übersetzt Fehler von Npgsql und PostgreSQL in verständliche deutsche Meldungen mit Empfehlung.
/// </summary>
public static class PostgreSqlErrorFormatter
{
    public static PostgreSqlErrorPresentation Format(Exception exception, ConnectionProfile? profile)
    {
        // Checked first, so a server error wrapped in another exception still gets its specific
        // message.
        var postgres = Find<PostgresException>(exception);
        if (postgres is not null)
        {
            return FormatServerError(postgres, profile);
        }

        // Only the outer exception is tested here, while the other cases also search inner
        // exceptions.
        if (exception is OperationCanceledException)
        {
            return new("Der Vorgang wurde abgebrochen.", null);
        }

        if (Find<TimeoutException>(exception) is not null)
        {
            return new("Zeitüberschreitung: Der Server hat nicht rechtzeitig geantwortet.",
                "Erhöhen Sie das Zeitlimit oder schränken Sie die Abfrage ein. Prüfen Sie auch die Netzwerkverbindung zum Server.");
        }

        // Counts as an SSL failure when there is an AuthenticationException anywhere in the chain,
        // or when the outer exception is an NpgsqlException whose message mentions SSL in any
        // casing; this runs before the socket check.
        if (Find<AuthenticationException>(exception) is not null
            || (exception is NpgsqlException && exception.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)))
        {
            return new("Die SSL-Verbindung wurde nicht aufgebaut: " + exception.Message,
                "Prüfen Sie den SSL-Modus des Profils. Unterstützt der Server kein SSL, wählen Sie „Prefer“ oder „Disable“; für „VerifyFull“ muss das Serverzertifikat vertrauenswürdig sein.");
        }

        if (Find<SocketException>(exception) is not null)
        {
            // Without a profile the text cannot name an endpoint; with host db1 and port 5432 it
            // reads "Der Server db1:5432 ist nicht erreichbar."
            var address = profile is null ? "Der Server" : $"Der Server {profile.Host}:{profile.Port}";
            return new($"{address} ist nicht erreichbar.",
                "Prüfen Sie Servername und Port, ob PostgreSQL läuft und Verbindungen annimmt (listen_addresses) und ob eine Firewall den Port sperrt.");
        }

        // Fallback for everything else: the raw message with no hint.
        return new(exception.Message, null);
    }

    private static PostgreSqlErrorPresentation FormatServerError(PostgresException exception, ConnectionProfile? profile)
    {
        // With a null profile the interpolated names are empty, so the user shows as „“. The
        // guarded QueryCanceled arm must precede the plain one: a statement_timeout cancellation,
        // whose text contains "timeout", gets the timeout hint, while a user cancel falls through
        // to the next arm. The ReadOnly hint blames the profile only when it is marked read-only;
        // otherwise it points at the server. Any other SQLSTATE shows the full exception message
        // with the server's hint, which may be null.
        return exception.SqlState switch
        {
            PostgresErrorCodes.InvalidPassword => new($"Anmeldung fehlgeschlagen: Benutzername oder Passwort für „{profile?.Username}“ ist falsch.",
                "Prüfen Sie Benutzer und Passwort im Verbindungsprofil."),
            PostgresErrorCodes.InvalidAuthorizationSpecification => new($"Der Server lässt die Anmeldung von „{profile?.Username}“ nicht zu: {exception.MessageText}",
                "Prüfen Sie die Einträge in pg_hba.conf des Servers und den SSL-Modus des Profils."),
            PostgresErrorCodes.InvalidCatalogName => new($"Die Datenbank „{profile?.Database}“ existiert nicht.",
                "Prüfen Sie den Datenbanknamen im Verbindungsprofil."),
            PostgresErrorCodes.ReadOnlySqlTransaction => new("Schreibender Zugriff ist nicht erlaubt: Die Sitzung ist schreibgeschützt.",
                profile?.ReadOnly == true
                    ? $"Das Profil „{profile.Name}“ ist auf Nur-Lesen eingestellt. Heben Sie „Schreibgeschützt“ im Profil auf, um Daten zu ändern."
                    : "Der Server nimmt nur lesende Befehle an (z. B. ein Standby-Server)."),
            PostgresErrorCodes.QueryCanceled when exception.MessageText.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                => new("Zeitüberschreitung: Die Abfrage wurde vom Server abgebrochen.", "Erhöhen Sie das Zeitlimit oder schränken Sie die Abfrage ein."),
            PostgresErrorCodes.QueryCanceled => new("Die Abfrage wurde abgebrochen.", null),
            PostgresErrorCodes.SyntaxError => new($"Syntaxfehler an Position {exception.Position}: {exception.MessageText}",
                "Prüfen Sie das SQL an der angegebenen Zeichenposition."),
            PostgresErrorCodes.UndefinedTable => new($"Tabelle oder View nicht gefunden: {exception.MessageText}",
                "Prüfen Sie Schema und Namen. Bezeichner mit Großbuchstaben müssen in doppelten Anführungszeichen stehen."),
            PostgresErrorCodes.UndefinedColumn => new($"Spalte nicht gefunden: {exception.MessageText}",
                "Prüfen Sie den Spaltennamen. Bezeichner mit Großbuchstaben müssen in doppelten Anführungszeichen stehen."),
            PostgresErrorCodes.InsufficientPrivilege => new($"Keine Berechtigung: {exception.MessageText}",
                $"Der Benutzer „{profile?.Username}“ benötigt das passende Recht (GRANT) oder muss Eigentümer des Objekts sein."),
            PostgresErrorCodes.UniqueViolation => new($"Eindeutigkeit verletzt ({exception.ConstraintName}): {exception.Detail ?? exception.MessageText}",
                "Der Wert ist bereits vorhanden. Verwenden Sie einen anderen Wert oder ändern Sie die vorhandene Zeile."),
            PostgresErrorCodes.ForeignKeyViolation => new($"Fremdschlüssel verletzt ({exception.ConstraintName}): {exception.Detail ?? exception.MessageText}",
                "Der referenzierte Datensatz fehlt oder wird noch von anderen Zeilen verwendet."),
            PostgresErrorCodes.NotNullViolation => new($"Die Spalte „{exception.ColumnName}“ darf nicht leer sein.",
                "Geben Sie einen Wert an oder legen Sie einen Standardwert für die Spalte fest."),
            _ => new(exception.Message, exception.Hint)
        };
    }

    /// <summary>
    /// Returns the first exception of type T or a subtype, starting with the given one itself and
    /// following InnerException links; a null start or no match gives null.
    /// </summary>
    private static T? Find<T>(Exception? exception) where T : Exception
    {
        for (; exception is not null; exception = exception.InnerException)
        {
            if (exception is T match)
            {
                return match;
            }
        }

        return null;
    }
}
