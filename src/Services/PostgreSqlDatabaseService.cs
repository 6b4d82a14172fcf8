using System.Buffers;using System.Collections.ObjectModel;using System.Data;using System.Data.Common;using System.Diagnostics;using System.Globalization;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using Npgsql;using PostgreSqlStudio.Models;
using StatementType = Npgsql.StatementType;
namespace PostgreSqlStudio.Services;
public enum TableSqlScriptKind{Select,Insert,Update,Delete,Drop}

public sealed class PostgreSqlDatabaseService
{
    private const string UserSchemaFilter = "n.nspname <> 'information_schema' AND n.nspname NOT LIKE 'pg\\_%'";

    private const string RelationFrom = "pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace";

    private const string ConstraintFrom = "pg_constraint c JOIN pg_class t ON t.oid = c.conrelid JOIN pg_namespace n ON n.oid = t.relnamespace";

    private const string ViewDefinition = "CASE c.relkind WHEN 'v' THEN format(E'CREATE OR REPLACE VIEW %I.%I AS\\n%s', n.nspname, c.relname, pg_get_viewdef(c.oid, true)) WHEN 'm' THEN format(E'CREATE MATERIALIZED VIEW %I.%I AS\\n%s\\nWITH DATA;', n.nspname, c.relname, rtrim(pg_get_viewdef(c.oid, true), ';')) END";

    private const string ConstraintDefinition = "format('ALTER TABLE %I.%I ADD CONSTRAINT %I %s;', n.nspname, t.relname, c.conname, pg_get_constraintdef(c.oid, true))";

    private const string RolesSql = """
        SELECT r.rolname, r.rolcanlogin, r.rolsuper, r.rolcreatedb, r.rolcreaterole,
               COALESCE((SELECT string_agg(g.rolname, ', ' ORDER BY g.rolname) FROM pg_auth_members m JOIN pg_roles g ON g.oid = m.roleid WHERE m.member = r.oid), '')
        FROM pg_roles r
        WHERE r.rolname NOT LIKE 'pg\_%'
        ORDER BY r.rolname
        """;

    private static readonly Dictionary<DatabaseObjectKind, string> DefinitionQueries = new()
    {
        [DatabaseObjectKind.View] = $"SELECT {ViewDefinition} FROM {RelationFrom} WHERE c.oid = $1",
        [DatabaseObjectKind.MaterializedView] = $"SELECT {ViewDefinition} FROM {RelationFrom} WHERE c.oid = $1",
        [DatabaseObjectKind.Sequence] = """
            SELECT format('CREATE SEQUENCE %I.%I AS %s INCREMENT BY %s MINVALUE %s MAXVALUE %s START WITH %s CACHE %s%s;',
                          n.nspname, c.relname, format_type(s.seqtypid, NULL), s.seqincrement, s.seqmin, s.seqmax, s.seqstart, s.seqcache,
                          CASE WHEN s.seqcycle THEN ' CYCLE' ELSE '' END)
            FROM pg_sequence s JOIN pg_class c ON c.oid = s.seqrelid JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE c.oid = $1
            """,
        [DatabaseObjectKind.Function] = "SELECT pg_get_functiondef($1::oid) || ';'",
        [DatabaseObjectKind.Procedure] = "SELECT pg_get_functiondef($1::oid) || ';'",
        [DatabaseObjectKind.Index] = "SELECT pg_get_indexdef($1::oid) || ';'",
        [DatabaseObjectKind.Trigger] = "SELECT pg_get_triggerdef($1::oid, true) || ';'",
        [DatabaseObjectKind.PrimaryKey] = $"SELECT {ConstraintDefinition} FROM {ConstraintFrom} WHERE c.oid = $1",
        [DatabaseObjectKind.ForeignKey] = $"SELECT {ConstraintDefinition} FROM {ConstraintFrom} WHERE c.oid = $1",
        [DatabaseObjectKind.UniqueConstraint] = $"SELECT {ConstraintDefinition} FROM {ConstraintFrom} WHERE c.oid = $1",
        [DatabaseObjectKind.CheckConstraint] = $"SELECT {ConstraintDefinition} FROM {ConstraintFrom} WHERE c.oid = $1",
        [DatabaseObjectKind.Schema] = """
            SELECT format('CREATE SCHEMA %I AUTHORIZATION %I;', n.nspname, pg_get_userbyid(n.nspowner))
                   || CASE WHEN obj_description(n.oid, 'pg_namespace') IS NULL THEN ''
                           ELSE format(E'\nCOMMENT ON SCHEMA %I IS %L;', n.nspname, obj_description(n.oid, 'pg_namespace')) END
            FROM pg_namespace n WHERE n.oid = $1
            """
    };

    private static readonly HashSet<string> PrivilegeObjectTypes = ["TABLE", "SEQUENCE", "SCHEMA", "DATABASE"];

    private static readonly HashSet<string> PrivilegeWords =
    [
        "SELECT", "INSERT", "UPDATE", "DELETE", "TRUNCATE", "REFERENCES", "TRIGGER", "USAGE",
        "CREATE", "CONNECT", "TEMPORARY", "TEMP", "EXECUTE", "ALL", "ALL PRIVILEGES"
    ];

    public async Task<string> TestConnectionAsync(ConnectionProfile profile)
    {
        await using var connection = await OpenAsync(profile);
        var info = (await QueryAsync(connection,
            "SELECT current_setting('server_version'), current_database(), current_user, current_setting('transaction_read_only')",
            reader => (Version: reader.GetString(0), Database: reader.GetString(1), User: reader.GetString(2), ReadOnly: reader.GetString(3) == "on"),
            CancellationToken.None)).Single();
        return $"Die Verbindung wurde erfolgreich hergestellt.\n\nServer: PostgreSQL {info.Version}\nDatenbank: {info.Database}\nBenutzer: {info.User}"
            + (info.ReadOnly ? "\nSitzung: nur lesen" : string.Empty);
    }

    public async Task<IReadOnlyList<DatabaseObjectNode>> LoadExplorerAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(profile, cancellationToken);
        var database = connection.Database;

        var (databaseId, version, databaseDetails) = (await QueryAsync(connection, """
            SELECT d.oid::bigint, version(), pg_get_userbyid(d.datdba), pg_encoding_to_char(d.encoding),
                   pg_size_pretty(pg_database_size(d.oid)), shobj_description(d.oid, 'pg_database')
            FROM pg_database d WHERE d.datname = current_database()
            """,
            reader => (reader.GetInt64(0), reader.GetString(1), Describe("Datenbank",
                ("Name", database), ("Eigentümer", reader.GetString(2)), ("Kodierung", reader.GetString(3)),
                ("Größe", reader.GetString(4)), ("Kommentar", Text(reader, 5)))),
            cancellationToken)).Single();

        var server = new DatabaseObjectNode($"{profile.Host}:{profile.Port}", DatabaseObjectKind.Server,
            Describe("Server", ("Adresse", $"{profile.Host}:{profile.Port}"), ("Version", version), ("Benutzer", profile.Username),
                ("Nur lesen", profile.ReadOnly ? "Ja" : "Nein")))
        {
            DatabaseName = database,
            IsExpanded = true
        };
        var databaseNode = new DatabaseObjectNode(database, DatabaseObjectKind.Database, databaseDetails)
        {
            ObjectId = databaseId,
            DatabaseName = database,
            ObjectName = database,
            IsExpanded = true
        };
        server.Children.Add(databaseNode);

        var folders = new Dictionary<(string Schema, string Folder), DatabaseObjectNode>();
        foreach (var (id, schema, owner, comment) in await QueryAsync(connection,
                     $"SELECT n.oid::bigint, n.nspname, pg_get_userbyid(n.nspowner), obj_description(n.oid, 'pg_namespace') FROM pg_namespace n WHERE {UserSchemaFilter} ORDER BY n.nspname",
                     reader => (reader.GetInt64(0), reader.GetString(1), reader.GetString(2), Text(reader, 3)), cancellationToken))
        {
            var schemaNode = new DatabaseObjectNode(schema, DatabaseObjectKind.Schema,
                Describe("Schema", ("Name", schema), ("Eigentümer", owner), ("Kommentar", comment)))
            {
                ObjectId = id,
                DatabaseName = database,
                SchemaName = schema,
                ObjectName = schema
            };
            foreach (var folderName in new[] { "Tabellen", "Views", "Materialisierte Views", "Sequenzen", "Funktionen", "Prozeduren" })
            {
                var folder = new DatabaseObjectNode(folderName, DatabaseObjectKind.Folder) { DatabaseName = database, SchemaName = schema };
                folders[(schema, folderName)] = folder;
                schemaNode.Children.Add(folder);
            }

            databaseNode.Children.Add(schemaNode);
        }

        var tables = new Dictionary<long, DatabaseObjectNode>();
        foreach (var node in await QueryAsync(connection, $"""
                     SELECT c.oid::bigint, n.nspname, c.relname, c.relkind::text, pg_get_userbyid(c.relowner), obj_description(c.oid, 'pg_class'),
                            c.reltuples::bigint, pg_size_pretty(pg_total_relation_size(c.oid)), {ViewDefinition}
                     FROM {RelationFrom}
                     WHERE c.relkind IN ('r', 'p', 'v', 'm', 'S') AND {UserSchemaFilter}
                     ORDER BY n.nspname, c.relname
                     """, reader => CreateRelationNode(reader, database), cancellationToken))
        {
            var folder = node.Kind switch
            {
                DatabaseObjectKind.View => "Views",
                DatabaseObjectKind.MaterializedView => "Materialisierte Views",
                DatabaseObjectKind.Sequence => "Sequenzen",
                _ => "Tabellen"
            };
            folders[(node.SchemaName!, folder)].Children.Add(node);
            if (node.IsTable)
            {
                tables[node.ObjectId!.Value] = node;
            }
        }

        var tableChildren = new List<(long TableId, DatabaseObjectNode Node)>();
        tableChildren.AddRange(await QueryAsync(connection, $"""
            SELECT a.attrelid::bigint, n.nspname, c.relname, a.attname, format_type(a.atttypid, a.atttypmod), NOT a.attnotnull,
                   a.attgenerated <> '' OR a.attidentity = 'a',
                   EXISTS (SELECT 1 FROM pg_index i WHERE i.indrelid = a.attrelid AND i.indisprimary AND a.attnum = ANY (i.indkey)),
                   pg_get_expr(d.adbin, d.adrelid), a.attidentity::text, a.attgenerated::text, col_description(a.attrelid, a.attnum)
            FROM pg_attribute a JOIN {RelationFrom} ON c.oid = a.attrelid
            LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
            WHERE c.relkind IN ('r', 'p') AND a.attnum > 0 AND NOT a.attisdropped AND {UserSchemaFilter}
            ORDER BY a.attrelid, a.attnum
            """, reader => (reader.GetInt64(0), new DatabaseObjectNode(reader.GetString(3), DatabaseObjectKind.Column,
                Describe("Spalte", ("Tabelle", reader.GetString(1) + "." + reader.GetString(2)), ("Name", reader.GetString(3)),
                    ("Datentyp", reader.GetString(4)), ("NULL erlaubt", reader.GetBoolean(5) ? "Ja" : "Nein"),
                    ("Primärschlüssel", reader.GetBoolean(7) ? "Ja" : null), ("Standardwert", reader.GetString(9) == "" && reader.GetString(10) == "" ? Text(reader, 8) : null),
                    ("Identität", reader.GetString(9) switch { "a" => "GENERATED ALWAYS", "d" => "GENERATED BY DEFAULT", _ => null }),
                    ("Berechnet", reader.GetString(10) == "s" ? Text(reader, 8) : null), ("Kommentar", Text(reader, 11))))
            {
                DatabaseName = database,
                SchemaName = reader.GetString(1),
                ObjectName = reader.GetString(3),
                DataType = reader.GetString(4),
                IsNullable = reader.GetBoolean(5),
                IsGenerated = reader.GetBoolean(6),
                IsPrimaryKey = reader.GetBoolean(7)
            }), cancellationToken));

        tableChildren.AddRange(await QueryAsync(connection, $"""
            SELECT c.conrelid::bigint, c.oid::bigint, n.nspname, t.relname, c.conname, c.contype::text, pg_get_constraintdef(c.oid, true), {ConstraintDefinition}
            FROM {ConstraintFrom}
            WHERE c.contype IN ('p', 'f', 'u', 'c') AND t.relkind IN ('r', 'p') AND {UserSchemaFilter}
            ORDER BY c.conrelid, position(c.contype::text IN 'pfuc'), c.conname
            """, reader => (reader.GetInt64(0), new DatabaseObjectNode(reader.GetString(4), reader.GetString(5) switch
            {
                "p" => DatabaseObjectKind.PrimaryKey,
                "f" => DatabaseObjectKind.ForeignKey,
                "u" => DatabaseObjectKind.UniqueConstraint,
                _ => DatabaseObjectKind.CheckConstraint
            }, Describe("Constraint", ("Tabelle", reader.GetString(2) + "." + reader.GetString(3)), ("Name", reader.GetString(4)), ("Definition", reader.GetString(6))))
            {
                ObjectId = reader.GetInt64(1),
                DatabaseName = database,
                SchemaName = reader.GetString(2),
                ObjectName = reader.GetString(4),
                SqlPreview = reader.GetString(7)
            }), cancellationToken));

        tableChildren.AddRange(await QueryAsync(connection, $"""
            SELECT i.indrelid::bigint, i.indexrelid::bigint, n.nspname, t.relname, x.relname, pg_get_indexdef(i.indexrelid),
                   i.indisunique, pg_size_pretty(pg_relation_size(i.indexrelid))
            FROM pg_index i JOIN pg_class x ON x.oid = i.indexrelid JOIN pg_class t ON t.oid = i.indrelid JOIN pg_namespace n ON n.oid = t.relnamespace
            WHERE t.relkind IN ('r', 'p') AND {UserSchemaFilter}
            ORDER BY i.indrelid, x.relname
            """, reader => (reader.GetInt64(0), new DatabaseObjectNode(reader.GetString(4), DatabaseObjectKind.Index,
                Describe("Index", ("Tabelle", reader.GetString(2) + "." + reader.GetString(3)), ("Name", reader.GetString(4)),
                    ("Eindeutig", reader.GetBoolean(6) ? "Ja" : "Nein"), ("Größe", reader.GetString(7)), ("Definition", reader.GetString(5))))
            {
                ObjectId = reader.GetInt64(1),
                DatabaseName = database,
                SchemaName = reader.GetString(2),
                ObjectName = reader.GetString(4),
                SqlPreview = reader.GetString(5) + ";"
            }), cancellationToken));

        tableChildren.AddRange(await QueryAsync(connection, $"""
            SELECT tg.tgrelid::bigint, tg.oid::bigint, n.nspname, t.relname, tg.tgname, pg_get_triggerdef(tg.oid, true), tg.tgenabled <> 'D'
            FROM pg_trigger tg JOIN pg_class t ON t.oid = tg.tgrelid JOIN pg_namespace n ON n.oid = t.relnamespace
            WHERE NOT tg.tgisinternal AND t.relkind IN ('r', 'p') AND {UserSchemaFilter}
            ORDER BY tg.tgrelid, tg.tgname
            """, reader => (reader.GetInt64(0), new DatabaseObjectNode(reader.GetString(4), DatabaseObjectKind.Trigger,
                Describe("Trigger", ("Tabelle", reader.GetString(2) + "." + reader.GetString(3)), ("Name", reader.GetString(4)),
                    ("Aktiv", reader.GetBoolean(6) ? "Ja" : "Nein"), ("Definition", reader.GetString(5))))
            {
                ObjectId = reader.GetInt64(1),
                DatabaseName = database,
                SchemaName = reader.GetString(2),
                ObjectName = reader.GetString(4),
                SqlPreview = reader.GetString(5) + ";"
            }), cancellationToken));

        foreach (var (tableId, child) in tableChildren)
        {
            if (tables.TryGetValue(tableId, out var table))
            {
                table.Children.Add(child);
            }
        }

        foreach (var node in await QueryAsync(connection, $"""
                     SELECT p.oid::bigint, n.nspname, p.proname, pg_get_function_identity_arguments(p.oid), p.prokind::text,
                            pg_get_userbyid(p.proowner), pg_get_function_result(p.oid), l.lanname, obj_description(p.oid, 'pg_proc'),
                            pg_get_functiondef(p.oid) || ';'
                     FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace JOIN pg_language l ON l.oid = p.prolang
                     WHERE p.prokind IN ('f', 'p') AND {UserSchemaFilter}
                     ORDER BY n.nspname, p.proname, 4
                     """, reader =>
                     {
                         var kind = reader.GetString(4) == "p" ? DatabaseObjectKind.Procedure : DatabaseObjectKind.Function;
                         var name = $"{reader.GetString(2)}({reader.GetString(3)})";
                         return new DatabaseObjectNode(name, kind,
                             Describe(kind == DatabaseObjectKind.Procedure ? "Prozedur" : "Funktion", ("Name", reader.GetString(1) + "." + name),
                                 ("Rückgabetyp", Text(reader, 6)), ("Sprache", reader.GetString(7)), ("Eigentümer", reader.GetString(5)), ("Kommentar", Text(reader, 8))))
                         {
                             ObjectId = reader.GetInt64(0),
                             DatabaseName = database,
                             SchemaName = reader.GetString(1),
                             ObjectName = reader.GetString(2),
                             SqlPreview = reader.GetString(9)
                         };
                     }, cancellationToken))
        {
            folders[(node.SchemaName!, node.Kind == DatabaseObjectKind.Procedure ? "Prozeduren" : "Funktionen")].Children.Add(node);
        }

        foreach (var folder in folders.Values)
        {
            folder.Details = Describe("Ordner", ("Schema", folder.SchemaName), ("Inhalt", folder.Name), ("Anzahl", folder.Children.Count.ToString("N0")));
        }

        var roles = new DatabaseObjectNode("Rollen", DatabaseObjectKind.Folder) { DatabaseName = database };
        foreach (var role in await ReadRolesAsync(connection, cancellationToken))
        {
            roles.Children.Add(new DatabaseObjectNode(role.Name, DatabaseObjectKind.Role,
                Describe("Rolle", ("Name", role.Name), ("Anmeldung", role.CanLogin ? "Ja" : "Nein"), ("Superuser", role.IsSuperuser ? "Ja" : "Nein"),
                    ("Datenbanken anlegen", role.CanCreateDatabase ? "Ja" : "Nein"), ("Rollen anlegen", role.CanCreateRole ? "Ja" : "Nein"), ("Mitglied von", role.MemberOf)))
            {
                DatabaseName = database,
                ObjectName = role.Name
            });
        }

        roles.Details = Describe("Ordner", ("Inhalt", "Rollen"), ("Anzahl", roles.Children.Count.ToString("N0")));
        server.Children.Add(roles);
        return [server];
    }

    public async Task<QueryExecutionResult> ExecuteAsync(ConnectionProfile profile, string sql, int maximumRows, int commandTimeoutSeconds, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var result = new QueryExecutionResult();
        await using var connection = await OpenAsync(profile, cancellationToken);
        connection.Notice += (_, eventArgs) => result.Messages.Add($"{eventArgs.Notice.Severity}: {eventArgs.Notice.MessageText}");
        await using var command = new NpgsqlCommand(sql, connection) { CommandTimeout = commandTimeoutSeconds };
        var statementsWithRows = new HashSet<NpgsqlBatchCommand>();
        IReadOnlyList<NpgsqlBatchCommand> statements;
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            do
            {
                if (reader.FieldCount == 0)
                {
                    continue;
                }

                // Der laufende Befehl ist der erste, dessen Abschluss noch nicht gelesen wurde.
#pragma warning disable CS0618 // Statements liefert die Zeilenzahl je Befehl eines Skripts; NpgsqlBatch müsste das Skript selbst zerlegen.
                var current = reader.Statements.FirstOrDefault(statement => statement.StatementType == StatementType.Unknown);
                if (current is not null)
                {
                    statementsWithRows.Add(current);
                }

                var resultSet = await ReadResultSetAsync(reader, $"Ergebnis {result.ResultSets.Count + 1}", maximumRows, cancellationToken);
                result.ResultSets.Add(resultSet);
                result.WasTruncated |= resultSet.IsTruncated;
            }
            while (await reader.NextResultAsync(cancellationToken));

            statements = reader.Statements;
#pragma warning restore CS0618
            result.RecordsAffected = Math.Max(reader.RecordsAffected, 0);
        }

        foreach (var statement in statements.Where(statement => !statementsWithRows.Contains(statement)))
        {
            result.Messages.Add(statement.StatementType is StatementType.Insert or StatementType.Update or StatementType.Delete
                or StatementType.Merge or StatementType.Copy or StatementType.CreateTableAs or StatementType.Select
                ? $"{statement.StatementType.ToString().ToUpperInvariant()}: {statement.Rows:N0} Zeilen betroffen."
                : "Befehl erfolgreich ausgeführt.");
        }

        result.Duration = stopwatch.Elapsed;
        return result;
    }

    public async Task ExecuteNonQueryAsync(ConnectionProfile profile, string sql)
    {
        await using var connection = await OpenAsync(profile);
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<string> GenerateDdlAsync(ConnectionProfile profile, DatabaseObjectNode node)
    {
        if (node.Kind == DatabaseObjectKind.Role && node.ObjectName is not null)
        {
            await using var roleConnection = await OpenAsync(profile);
            return (await QueryAsync(roleConnection, """
                SELECT format('CREATE ROLE %I WITH %s %s %s %s %s;', r.rolname,
                              CASE WHEN r.rolcanlogin THEN 'LOGIN' ELSE 'NOLOGIN' END, CASE WHEN r.rolsuper THEN 'SUPERUSER' ELSE 'NOSUPERUSER' END,
                              CASE WHEN r.rolcreatedb THEN 'CREATEDB' ELSE 'NOCREATEDB' END, CASE WHEN r.rolcreaterole THEN 'CREATEROLE' ELSE 'NOCREATEROLE' END,
                              CASE WHEN r.rolinherit THEN 'INHERIT' ELSE 'NOINHERIT' END)
                FROM pg_roles r WHERE r.rolname = $1
                """, reader => reader.GetString(0), CancellationToken.None, node.ObjectName)).SingleOrDefault() ?? string.Empty;
        }

        if (node.ObjectId is not { } objectId || (!node.IsTable && !DefinitionQueries.ContainsKey(node.Kind)))
        {
            return string.Empty;
        }

        await using var connection = await OpenAsync(profile);
        if (!node.IsTable)
        {
            return (await QueryAsync(connection, DefinitionQueries[node.Kind], reader => Text(reader, 0), CancellationToken.None, (uint)objectId))
                .SingleOrDefault() ?? string.Empty;
        }

        var statements = await QueryAsync(connection, """
            SELECT format(E'CREATE TABLE %I.%I (\n%s\n)%s;', n.nspname, c.relname,
                          (SELECT string_agg(line, E',\n' ORDER BY part, sort, line)
                           FROM (SELECT 0 AS part, a.attnum::int AS sort,
                                        format('    %I %s', a.attname, format_type(a.atttypid, a.atttypmod))
                                        || CASE WHEN a.attidentity = 'a' THEN ' GENERATED ALWAYS AS IDENTITY'
                                                WHEN a.attidentity = 'd' THEN ' GENERATED BY DEFAULT AS IDENTITY'
                                                WHEN a.attgenerated = 's' THEN ' GENERATED ALWAYS AS (' || pg_get_expr(d.adbin, d.adrelid) || ') STORED'
                                                WHEN d.adbin IS NOT NULL THEN ' DEFAULT ' || pg_get_expr(d.adbin, d.adrelid)
                                                ELSE '' END
                                        || CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE '' END AS line
                                 FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
                                 WHERE a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
                                 UNION ALL
                                 SELECT 1, position(k.contype::text IN 'pufcx'), format('    CONSTRAINT %I %s', k.conname, pg_get_constraintdef(k.oid, true))
                                 FROM pg_constraint k WHERE k.conrelid = c.oid AND k.contype IN ('p', 'u', 'f', 'c', 'x')) AS lines),
                          CASE WHEN c.relkind = 'p' THEN ' PARTITION BY ' || pg_get_partkeydef(c.oid) ELSE '' END), 0
            FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = $1
            UNION ALL
            SELECT pg_get_indexdef(i.indexrelid) || ';', 1
            FROM pg_index i
            WHERE i.indrelid = $1 AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid AND k.conrelid = i.indrelid)
            UNION ALL
            SELECT pg_get_triggerdef(tg.oid, true) || ';', 2 FROM pg_trigger tg WHERE tg.tgrelid = $1 AND NOT tg.tgisinternal
            UNION ALL
            SELECT format('COMMENT ON TABLE %s IS %L;', $1::regclass, obj_description($1, 'pg_class')), 3 WHERE obj_description($1, 'pg_class') IS NOT NULL
            UNION ALL
            SELECT format('COMMENT ON COLUMN %s.%I IS %L;', $1::regclass, a.attname, col_description($1, a.attnum)), 4
            FROM pg_attribute a WHERE a.attrelid = $1 AND a.attnum > 0 AND NOT a.attisdropped AND col_description($1, a.attnum) IS NOT NULL
            ORDER BY 2, 1
            """, reader => (Sql: reader.GetString(0), Section: reader.GetInt32(1)), CancellationToken.None, (uint)objectId);
        return string.Join("\n", statements.Select((statement, index) =>
            (index > 0 && statements[index - 1].Section != statement.Section ? "\n" : string.Empty) + statement.Sql)) + "\n";
    }

    public string GenerateCreateTableSql(string schema, string table, IEnumerable<TableColumnDefinition> columns)
    {
        var defined = columns.Where(column => !string.IsNullOrWhiteSpace(column.Name)).ToList();
        if (defined.Count == 0)
        {
            throw new ArgumentException("Die Tabelle benötigt mindestens eine Spalte.", nameof(columns));
        }

        var untyped = defined.FirstOrDefault(column => string.IsNullOrWhiteSpace(column.DataType));
        if (untyped is not null)
        {
            throw new ArgumentException($"Für die Spalte „{untyped.Name.Trim()}“ fehlt der Datentyp.", nameof(columns));
        }

        var duplicate = defined.GroupBy(column => column.Name.Trim(), StringComparer.Ordinal).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException($"Die Spalte „{duplicate.Key}“ ist mehrfach angegeben.", nameof(columns));
        }

        var lines = defined.Select(column => "    " + TableSqlScriptGenerator.QuoteIdentifier(column.Name.Trim()) + " " + column.DataType.Trim()
            + (column.IsIdentity ? " GENERATED ALWAYS AS IDENTITY" : string.Empty)
            + (string.IsNullOrWhiteSpace(column.DefaultValue) ? string.Empty : " DEFAULT " + column.DefaultValue.Trim())
            + (column.IsNullable ? string.Empty : " NOT NULL")).ToList();
        var keys = defined.Where(column => column.IsPrimaryKey).Select(column => TableSqlScriptGenerator.QuoteIdentifier(column.Name.Trim())).ToList();
        if (keys.Count > 0)
        {
            lines.Add("    PRIMARY KEY (" + string.Join(", ", keys) + ")");
        }

        return $"CREATE TABLE {QualifiedName(schema, table)} (\n{string.Join(",\n", lines)}\n);";
    }

    public string GenerateCreateViewSql(string schema, string view, string selectSql, bool orReplace)
    {
        var select = TrimStatement(selectSql);
        if (select.Length == 0)
        {
            throw new ArgumentException("Die SELECT-Abfrage der View fehlt.", nameof(selectSql));
        }

        return $"CREATE {(orReplace ? "OR REPLACE " : string.Empty)}VIEW {QualifiedName(schema, view)} AS\n{select};";
    }

    public async Task<EditableTableData> LoadEditableTableAsync(ConnectionProfile profile, string schema, string table, int maximumRows)
    {
        var qualified = QualifiedName(schema, table);
        await using var connection = await OpenAsync(profile);
        var columns = await QueryAsync(connection, """
            SELECT a.attname, a.attgenerated <> '' OR a.attidentity = 'a', a.atthasdef OR a.attidentity <> '',
                   array_position(i.indkey::int2[], a.attnum)
            FROM pg_attribute a LEFT JOIN pg_index i ON i.indrelid = a.attrelid AND i.indisprimary
            WHERE a.attrelid = $1::regclass AND a.attnum > 0 AND NOT a.attisdropped
            ORDER BY a.attnum
            """, reader => (Name: reader.GetString(0), Generated: reader.GetBoolean(1), Defaulted: reader.GetBoolean(2),
                KeyPosition: reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3)), CancellationToken.None, qualified);

        var data = new DataTable(table);
        var truncated = false;
        await using (var command = new NpgsqlCommand($"SELECT * FROM {qualified} LIMIT {maximumRows + 1}", connection))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            for (var index = 0; index < reader.FieldCount; index++)
            {
                data.Columns.Add(reader.GetName(index), reader.GetFieldType(index));
            }

            while (await reader.ReadAsync())
            {
                if (data.Rows.Count == maximumRows)
                {
                    truncated = true;
                    break;
                }

                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                data.Rows.Add(values);
            }
        }

        data.AcceptChanges();
        return new EditableTableData
        {
            SchemaName = schema,
            TableName = table,
            Table = data,
            PrimaryKeyColumns = columns.Where(column => column.KeyPosition is not null).OrderBy(column => column.KeyPosition).Select(column => column.Name).ToList(),
            GeneratedColumns = columns.Where(column => column.Generated).Select(column => column.Name).ToList(),
            DefaultedColumns = columns.Where(column => column.Defaulted).Select(column => column.Name).ToList(),
            IsTruncated = truncated
        };
    }

    public async Task<SaveTableResult> SaveTableChangesAsync(ConnectionProfile profile, EditableTableData data)
    {
        var changes = data.Table.Rows.Cast<DataRow>()
            .Where(row => row.RowState is DataRowState.Added or DataRowState.Modified or DataRowState.Deleted)
            .OrderBy(row => row.RowState switch { DataRowState.Deleted => 0, DataRowState.Modified => 1, _ => 2 })
            .ToList();
        if (!data.CanUpdateOrDelete && changes.Any(row => row.RowState != DataRowState.Added))
        {
            throw new InvalidOperationException("Die Tabelle besitzt keinen Primärschlüssel: vorhandene Zeilen können nicht geändert oder gelöscht werden.");
        }

        var qualified = QualifiedName(data.SchemaName, data.TableName);
        var writable = data.Table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)
            .Where(column => !data.GeneratedColumns.Contains(column)).ToList();
        int inserted = 0, updated = 0, deleted = 0;
        await using var connection = await OpenAsync(profile);
        await using var transaction = await connection.BeginTransactionAsync();
        foreach (var row in changes)
        {
            await using var command = new NpgsqlCommand { Connection = connection, Transaction = transaction };
            if (row.RowState == DataRowState.Added)
            {
                var columns = writable.Where(column => !(row[column] is DBNull && data.DefaultedColumns.Contains(column))).ToList();
                command.CommandText = columns.Count == 0
                    ? $"INSERT INTO {qualified} DEFAULT VALUES"
                    : $"INSERT INTO {qualified} ({string.Join(", ", columns.Select(TableSqlScriptGenerator.QuoteIdentifier))}) VALUES ({string.Join(", ", columns.Select(column => AddParameter(command, row[column])))})";
                await command.ExecuteNonQueryAsync();
                inserted++;
                continue;
            }

            if (row.RowState == DataRowState.Modified)
            {
                var assignments = writable.Where(column => !Equals(row[column, DataRowVersion.Original], row[column, DataRowVersion.Current]))
                    .Select(column => TableSqlScriptGenerator.QuoteIdentifier(column) + " = " + AddParameter(command, row[column])).ToList();
                if (assignments.Count == 0)
                {
                    continue;
                }

                command.CommandText = $"UPDATE {qualified} SET {string.Join(", ", assignments)}";
                updated++;
            }
            else
            {
                command.CommandText = $"DELETE FROM {qualified}";
                deleted++;
            }

            command.CommandText += " WHERE " + string.Join(" AND ", data.PrimaryKeyColumns.Select(column =>
                TableSqlScriptGenerator.QuoteIdentifier(column) + " = " + AddParameter(command, row[column, DataRowVersion.Original])));
            if (await command.ExecuteNonQueryAsync() != 1)
            {
                throw new InvalidOperationException("Eine Zeile wurde inzwischen von anderer Seite geändert oder gelöscht. Es wurde nichts gespeichert; laden Sie die Daten neu.");
            }
        }

        await transaction.CommitAsync();
        return new SaveTableResult { Inserted = inserted, Updated = updated, Deleted = deleted };
    }

    public async Task<QueryPlanResult> ExplainAsync(ConnectionProfile profile, string sql, bool analyze)
    {
        await using var connection = await OpenAsync(profile);
        await using var command = new NpgsqlCommand($"EXPLAIN (FORMAT JSON{(analyze ? ", ANALYZE" : string.Empty)}) {TrimStatement(sql)}", connection);
        using var document = JsonDocument.Parse((string)(await command.ExecuteScalarAsync())!);
        var root = document.RootElement[0];
        var result = new QueryPlanResult
        {
            RawJson = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true }),
            PlanningTime = root.TryGetProperty("Planning Time", out var planning) ? planning.GetDecimal() : null,
            ExecutionTime = root.TryGetProperty("Execution Time", out var execution) ? execution.GetDecimal() : null
        };
        result.Roots.Add(CreatePlanNode(root.GetProperty("Plan")));
        return result;
    }

    public async Task<IReadOnlyList<TableRelationship>> LoadRelationshipsAsync(ConnectionProfile profile)
    {
        await using var connection = await OpenAsync(profile);
        return await QueryAsync(connection, $"""
            SELECT c.conname, n.nspname, t.relname,
                   (SELECT string_agg(a.attname, ', ' ORDER BY k.position) FROM unnest(c.conkey) WITH ORDINALITY AS k(attnum, position)
                    JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = k.attnum),
                   rn.nspname, r.relname,
                   (SELECT string_agg(a.attname, ', ' ORDER BY k.position) FROM unnest(c.confkey) WITH ORDINALITY AS k(attnum, position)
                    JOIN pg_attribute a ON a.attrelid = c.confrelid AND a.attnum = k.attnum)
            FROM {ConstraintFrom} JOIN pg_class r ON r.oid = c.confrelid JOIN pg_namespace rn ON rn.oid = r.relnamespace
            WHERE c.contype = 'f' AND c.conparentid = 0 AND {UserSchemaFilter}
            ORDER BY n.nspname, t.relname, c.conname
            """, reader => new TableRelationship(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetString(6)), CancellationToken.None);
    }

    public async Task<IReadOnlyList<StructureItem>> LoadStructureSnapshotAsync(ConnectionProfile profile)
    {
        await using var connection = await OpenAsync(profile);
        return await QueryAsync(connection, $"""
            SELECT 'Schema', n.nspname, format('SCHEMA %I', n.nspname) FROM pg_namespace n WHERE {UserSchemaFilter}
            UNION ALL
            SELECT CASE c.relkind WHEN 'v' THEN 'View' WHEN 'm' THEN 'Materialisierte View' WHEN 'S' THEN 'Sequenz' ELSE 'Tabelle' END,
                   n.nspname || '.' || c.relname,
                   COALESCE(CASE WHEN c.relkind IN ('v', 'm') THEN pg_get_viewdef(c.oid, true)
                                 WHEN c.relkind = 'S' THEN (SELECT format('%s START %s INCREMENT %s MINVALUE %s MAXVALUE %s CACHE %s CYCLE %s',
                                                                          format_type(s.seqtypid, NULL), s.seqstart, s.seqincrement, s.seqmin, s.seqmax, s.seqcache, s.seqcycle)
                                                            FROM pg_sequence s WHERE s.seqrelid = c.oid)
                                 ELSE (SELECT string_agg(format('%I %s%s%s', a.attname, format_type(a.atttypid, a.atttypmod),
                                                                CASE WHEN a.attnotnull THEN ' NOT NULL' ELSE '' END,
                                                                COALESCE(' DEFAULT ' || pg_get_expr(d.adbin, d.adrelid), '')), E'\n' ORDER BY a.attnum)
                                       FROM pg_attribute a LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
                                       WHERE a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped) END, '')
            FROM {RelationFrom} WHERE c.relkind IN ('r', 'p', 'v', 'm', 'S') AND {UserSchemaFilter}
            UNION ALL
            SELECT CASE p.prokind WHEN 'p' THEN 'Prozedur' ELSE 'Funktion' END,
                   n.nspname || '.' || p.proname || '(' || pg_get_function_identity_arguments(p.oid) || ')', pg_get_functiondef(p.oid)
            FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE p.prokind IN ('f', 'p') AND {UserSchemaFilter}
            UNION ALL
            SELECT 'Index', n.nspname || '.' || x.relname, pg_get_indexdef(x.oid)
            FROM pg_index i JOIN pg_class x ON x.oid = i.indexrelid JOIN pg_namespace n ON n.oid = x.relnamespace WHERE {UserSchemaFilter}
            UNION ALL
            SELECT 'Constraint', n.nspname || '.' || t.relname || '.' || c.conname, pg_get_constraintdef(c.oid, true)
            FROM {ConstraintFrom} WHERE {UserSchemaFilter}
            UNION ALL
            SELECT 'Trigger', n.nspname || '.' || t.relname || '.' || tg.tgname, pg_get_triggerdef(tg.oid, true)
            FROM pg_trigger tg JOIN pg_class t ON t.oid = tg.tgrelid JOIN pg_namespace n ON n.oid = t.relnamespace
            WHERE NOT tg.tgisinternal AND {UserSchemaFilter}
            """, reader => new StructureItem(reader.GetString(1), reader.GetString(0), reader.GetString(2)), CancellationToken.None);
    }

    public async Task<IReadOnlyList<RoleInfo>> LoadRolesAsync(ConnectionProfile profile)
    {
        await using var connection = await OpenAsync(profile);
        return await ReadRolesAsync(connection, CancellationToken.None);
    }

    public async Task<IReadOnlyList<PrivilegeInfo>> LoadPrivilegesAsync(ConnectionProfile profile)
    {
        await using var connection = await OpenAsync(profile);
        return await QueryAsync(connection, $"""
            SELECT CASE WHEN p.grantee = 0 THEN 'PUBLIC' ELSE pg_get_userbyid(p.grantee) END, o.object_type, o.object_name, p.privilege_type, p.is_grantable
            FROM (SELECT CASE WHEN c.relkind = 'S' THEN 'SEQUENCE' ELSE 'TABLE' END AS object_type, n.nspname || '.' || c.relname AS object_name, c.relacl AS acl
                  FROM {RelationFrom} WHERE c.relkind IN ('r', 'p', 'v', 'm', 'f', 'S') AND {UserSchemaFilter}
                  UNION ALL
                  SELECT 'SCHEMA', n.nspname, n.nspacl FROM pg_namespace n WHERE {UserSchemaFilter}
                  UNION ALL
                  SELECT 'DATABASE', d.datname, d.datacl FROM pg_database d WHERE d.datname = current_database()) AS o
            CROSS JOIN LATERAL aclexplode(o.acl) AS p
            ORDER BY 1, 2, 3, 4
            """, reader => new PrivilegeInfo
        {
            Grantee = reader.GetString(0),
            ObjectType = reader.GetString(1),
            ObjectName = reader.GetString(2),
            Privilege = reader.GetString(3),
            Grantable = reader.GetBoolean(4)
        }, CancellationToken.None);
    }

    public async Task CreateOrAlterRoleAsync(ConnectionProfile profile, string name, bool create, bool login, bool createDatabase, bool createRole, bool superuser, string password)
    {
        var sql = new StringBuilder(create ? "CREATE ROLE " : "ALTER ROLE ")
            .Append(TableSqlScriptGenerator.QuoteIdentifier(RequireName(name, "Der Rollenname fehlt.")))
            .Append(login ? " WITH LOGIN" : " WITH NOLOGIN")
            .Append(createDatabase ? " CREATEDB" : " NOCREATEDB")
            .Append(createRole ? " CREATEROLE" : " NOCREATEROLE")
            .Append(superuser ? " SUPERUSER" : " NOSUPERUSER");
        if (!string.IsNullOrEmpty(password))
        {
            sql.Append(" PASSWORD E'").Append(password.Replace("\\", "\\\\").Replace("'", "''")).Append('\'');
        }

        await ExecuteNonQueryAsync(profile, sql.ToString());
    }

    public async Task DropRoleAsync(ConnectionProfile profile, string name)
    {
        await ExecuteNonQueryAsync(profile, "DROP ROLE " + TableSqlScriptGenerator.QuoteIdentifier(RequireName(name, "Der Rollenname fehlt.")));
    }

    public async Task GrantOrRevokePrivilegeAsync(ConnectionProfile profile, string role, string objectType, string objectName, string privileges, bool grant)
    {
        var type = objectType.Trim().ToUpperInvariant();
        if (!PrivilegeObjectTypes.Contains(type))
        {
            throw new ArgumentException($"Der Objekttyp „{objectType}“ wird nicht unterstützt.", nameof(objectType));
        }

        var words = privileges.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(word => Regex.Replace(word.ToUpperInvariant(), @"\s+", " ")).ToList();
        var invalid = words.FirstOrDefault(word => !PrivilegeWords.Contains(word));
        if (words.Count == 0 || invalid is not null)
        {
            throw new ArgumentException($"„{invalid ?? privileges}“ ist kein PostgreSQL-Recht. Erlaubt sind: {string.Join(", ", PrivilegeWords)}.", nameof(privileges));
        }

        var target = string.Join(".", RequireName(objectName, "Der Objektname fehlt.").Split('.').Select(part => TableSqlScriptGenerator.QuoteIdentifier(part.Trim())));
        var grantee = TableSqlScriptGenerator.QuoteIdentifier(RequireName(role, "Die Rolle fehlt."));
        await ExecuteNonQueryAsync(profile, grant
            ? $"GRANT {string.Join(", ", words)} ON {type} {target} TO {grantee}"
            : $"REVOKE {string.Join(", ", words)} ON {type} {target} FROM {grantee}");
    }

    private static QueryPlanNode CreatePlanNode(JsonElement plan)
    {
        string First(params string[] names) => names.Select(name => plan.TryGetProperty(name, out var value) ? value.GetString() : null)
            .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? string.Empty;
        decimal? Number(string name) => plan.TryGetProperty(name, out var value) ? value.GetDecimal() : null;

        var node = new QueryPlanNode
        {
            NodeType = First("Node Type"),
            Relation = First("Relation Name", "Index Name", "CTE Name", "Function Name"),
            Filter = First("Filter", "Hash Cond", "Merge Cond", "Join Filter", "Index Cond", "Recheck Cond"),
            StartupCost = Number("Startup Cost") ?? 0,
            TotalCost = Number("Total Cost") ?? 0,
            PlanRows = (long)(Number("Plan Rows") ?? 0),
            ActualTotalTime = Number("Actual Total Time"),
            ActualRows = (long?)Number("Actual Rows"),
            Loops = (int?)Number("Actual Loops")
        };
        if (plan.TryGetProperty("Plans", out var children))
        {
            foreach (var child in children.EnumerateArray())
            {
                node.Children.Add(CreatePlanNode(child));
            }
        }

        return node;
    }

    private static string AddParameter(NpgsqlCommand command, object value)
    {
        var name = "p" + command.Parameters.Count;
        var parameter = new NpgsqlParameter(name, value);
        if (value is string)
        {
            // Texte ohne Typ senden, damit PostgreSQL sie in den Spaltentyp (json, enum, …) umwandelt.
            parameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown;
        }

        command.Parameters.Add(parameter);
        return "@" + name;
    }

    private static string QualifiedName(string schema, string name)
    {
        return TableSqlScriptGenerator.QuoteIdentifier(schema.Trim()) + "." + TableSqlScriptGenerator.QuoteIdentifier(name.Trim());
    }

    private static string TrimStatement(string sql) => sql.Trim().TrimEnd(';', ' ', '\t', '\r', '\n');

    private static string RequireName(string name, string message)
    {
        return string.IsNullOrWhiteSpace(name) ? throw new ArgumentException(message) : name.Trim();
    }

    private static DatabaseObjectNode CreateRelationNode(NpgsqlDataReader reader, string database)
    {
        var schema = reader.GetString(1);
        var name = reader.GetString(2);
        var relkind = reader.GetString(3);
        var kind = relkind switch
        {
            "p" => DatabaseObjectKind.PartitionedTable,
            "v" => DatabaseObjectKind.View,
            "m" => DatabaseObjectKind.MaterializedView,
            "S" => DatabaseObjectKind.Sequence,
            _ => DatabaseObjectKind.Table
        };
        var label = kind switch
        {
            DatabaseObjectKind.PartitionedTable => "Partitionierte Tabelle",
            DatabaseObjectKind.View => "View",
            DatabaseObjectKind.MaterializedView => "Materialisierte View",
            DatabaseObjectKind.Sequence => "Sequenz",
            _ => "Tabelle"
        };
        var hasStorage = relkind is "r" or "m";
        var rows = reader.GetInt64(6);
        var qualified = TableSqlScriptGenerator.QuoteIdentifier(schema) + "." + TableSqlScriptGenerator.QuoteIdentifier(name);
        var select = kind == DatabaseObjectKind.Sequence
            ? $"SELECT * FROM {qualified};"
            : $"SELECT *\nFROM {qualified}\nLIMIT 100;";
        var definition = Text(reader, 8);
        return new DatabaseObjectNode(name, kind,
            Describe(label, ("Name", schema + "." + name), ("Eigentümer", reader.GetString(4)),
                ("Zeilen (geschätzt)", hasStorage ? (rows < 0 ? "unbekannt" : rows.ToString("N0")) : null),
                ("Größe", hasStorage || relkind == "p" ? reader.GetString(7) : null), ("Kommentar", Text(reader, 5))))
        {
            ObjectId = reader.GetInt64(0),
            DatabaseName = database,
            SchemaName = schema,
            ObjectName = name,
            SqlPreview = string.IsNullOrEmpty(definition) ? select : select + "\n\n" + definition
        };
    }

    private static async Task<QueryResultSet> ReadResultSetAsync(NpgsqlDataReader reader, string title, int maximumRows, CancellationToken cancellationToken)
    {
        var table = new DataTable();
        for (var index = 0; index < reader.FieldCount; index++)
        {
            var name = reader.GetName(index);
            var uniqueName = name;
            for (var number = 2; table.Columns.Contains(uniqueName); number++)
            {
                uniqueName = $"{name} ({number})";
            }

            table.Columns.Add(uniqueName, typeof(object));
        }

        var rowCount = 0;
        var truncated = false;
        table.BeginLoadData();
        while (await reader.ReadAsync(cancellationToken))
        {
            if (rowCount == maximumRows)
            {
                truncated = true;
                break;
            }

            var values = new object[reader.FieldCount];
            for (var index = 0; index < values.Length; index++)
            {
                values[index] = reader.IsDBNull(index) ? DatabaseNullValue.Instance : reader.GetValue(index);
            }

            table.Rows.Add(values);
            rowCount++;
        }

        table.EndLoadData();
        return new QueryResultSet { Title = title, Rows = table.DefaultView, RowCount = rowCount, IsTruncated = truncated };
    }

    private static async Task<List<RoleInfo>> ReadRolesAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        return await QueryAsync(connection, RolesSql, reader => new RoleInfo
        {
            Name = reader.GetString(0),
            CanLogin = reader.GetBoolean(1),
            IsSuperuser = reader.GetBoolean(2),
            CanCreateDatabase = reader.GetBoolean(3),
            CanCreateRole = reader.GetBoolean(4),
            MemberOf = reader.GetString(5)
        }, cancellationToken);
    }

    private static async Task<NpgsqlConnection> OpenAsync(ConnectionProfile profile, CancellationToken cancellationToken = default)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = profile.Host,
            Port = profile.Port,
            Database = profile.Database,
            Username = profile.Username,
            Password = profile.Password,
            SslMode = profile.SslMode,
            ApplicationName = "PostgreSQL Studio"
        };
        if (profile.ReadOnly)
        {
            builder.Options = "-c default_transaction_read_only=on";
        }

        var connection = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    private static async Task<List<T>> QueryAsync<T>(NpgsqlConnection connection, string sql, Func<NpgsqlDataReader, T> map, CancellationToken cancellationToken, params object[] parameters)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = parameter });
        }

        var items = new List<T>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            items.Add(map(reader));
        }

        return items;
    }

    private static string Text(NpgsqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);

    private static string Describe(string kind, params (string Label, string? Value)[] lines)
    {
        var builder = new StringBuilder(kind);
        foreach (var (label, value) in lines.Where(line => !string.IsNullOrWhiteSpace(line.Value)))
        {
            builder.Append('\n').Append(label).Append(": ").Append(value);
        }

        return builder.ToString();
    }
}
