using Npgsql;
using PostgreSqlStudio.Models;
using static PostgreSqlStudio.Tests.TestServer;

namespace PostgreSqlStudio.Tests;

public class PlanRelationshipsRolesTests
{
    /// <summary>
    /// bestand declares fach before werk, but its foreign key lists (werk, fach). The relationship
    /// must follow the key order, not the table's column order.
    /// </summary>
    private const string StockSql = """
        CREATE TABLE lager (werk int, fach int, name text, PRIMARY KEY (werk, fach));
        CREATE TABLE bestand (id int PRIMARY KEY, fach int, werk int, menge int, CONSTRAINT bestand_lager_fkey FOREIGN KEY (werk, fach) REFERENCES lager (werk, fach));
        INSERT INTO lager VALUES (1, 1, 'Nord'), (1, 2, 'Süd');
        INSERT INTO bestand VALUES (1, 1, 1, 10), (2, 2, 1, 5);
        """;

    [Fact]
    public async Task PlanOfAJoinHasItsScansAndWithAnalyzeTheActualFigures()
    {
        var profile = await CreateDatabaseAsync(StockSql);
        const string sql = "SELECT * FROM bestand b JOIN lager l ON l.werk = b.werk AND l.fach = b.fach;";

        var plan = await Service.ExplainAsync(profile, sql, analyze: false);
        var analyzed = await Service.ExplainAsync(profile, sql, analyze: true);

        var root = Assert.Single(plan.Roots);
        Assert.Contains("Join", root.NodeType);
        Assert.True(root.TotalCost >= root.StartupCost && root.TotalCost > 0 && root.PlanRows > 0);
        // The root join must carry a non-empty Filter.
        Assert.False(string.IsNullOrEmpty(root.Filter));
        var scanned = Flatten(root).Select(node => node.Relation).ToList();
        Assert.Contains("bestand", scanned);
        Assert.Contains("lager", scanned);
        // Without analyze, the actual figures and the timings stay null.
        Assert.Null(root.ActualTotalTime);
        Assert.Null(plan.ExecutionTime);
        // RawJson is kept as multi-line JSON, not as one compacted line.
        Assert.Contains("\n", plan.RawJson);
        var analyzedRoot = Assert.Single(analyzed.Roots);
        // Both bestand rows find their lager row, so the analyzed join returns 2 rows in a single
        // loop.
        Assert.Equal((2L, 1), (analyzedRoot.ActualRows, analyzedRoot.Loops));
        Assert.NotNull(analyzedRoot.ActualTotalTime);
        Assert.NotNull(analyzed.PlanningTime);
        Assert.NotNull(analyzed.ExecutionTime);
        // A second statement must be refused with a server error. The count after it shows the
        // DELETE never ran.
        await Assert.ThrowsAsync<PostgresException>(() => Service.ExplainAsync(profile, "SELECT * FROM bestand; DELETE FROM bestand;", analyze: false));
        Assert.Equal(2L, await ScalarAsync(profile, "SELECT count(*) FROM bestand"));
    }

    [Fact]
    public async Task TwoColumnForeignKeyIsOneRelationshipWithItsColumnsInKeyOrder()
    {
        var profile = await CreateDatabaseAsync(StockSql);

        var relationship = Assert.Single(await Service.LoadRelationshipsAsync(profile));

        // Both column lists follow the key order "werk, fach", although bestand defines fach
        // first.
        Assert.Equal(new TableRelationship("bestand_lager_fkey", "public", "bestand", "werk, fach", "public", "lager", "werk, fach"), relationship);
    }

    [Fact]
    public async Task StructureComparisonTellsOnlySourceChangedAndEqualApart()
    {
        var source = await CreateDatabaseAsync(StockSql + "CREATE TABLE extra (x int); CREATE VIEW namen AS SELECT name FROM lager;");
        // The target differs from the source only by the missing extra table and by menge being
        // numeric; the view is identical in both.
        var target = await CreateDatabaseAsync(StockSql.Replace("menge int", "menge numeric") + "CREATE VIEW namen AS SELECT name FROM lager;");

        // Snapshot items are keyed as ObjectType + " " + Key, for example "Tabelle public.extra".
        var left = (await Service.LoadStructureSnapshotAsync(source)).ToDictionary(item => item.ObjectType + " " + item.Key, item => item.Definition);
        var right = (await Service.LoadStructureSnapshotAsync(target)).ToDictionary(item => item.ObjectType + " " + item.Key, item => item.Definition);

        Assert.Equal(["Tabelle public.extra"], left.Keys.Except(right.Keys));
        Assert.Empty(right.Keys.Except(left.Keys));
        // Only bestand's definition differs; lager, its index, the constraint and the view must
        // compare equal.
        Assert.Equal(["Tabelle public.bestand"], left.Keys.Intersect(right.Keys).Where(key => left[key] != right[key]));
        Assert.Contains("Constraint public.bestand.bestand_lager_fkey", left.Keys);
        Assert.Contains("View public.namen", left.Keys);
        Assert.Contains("Index public.lager_pkey", left.Keys);
    }

    [Fact]
    public async Task RoleIsCreatedGrantedRevokedLockedAndDropped()
    {
        // Roles belong to the whole server, not to the test database, so a random suffix keeps
        // runs from colliding.
        var group = "studio_gruppe_" + Guid.NewGuid().ToString("N")[..8];
        var admin = await CreateDatabaseAsync(StockSql + $"GRANT SELECT ON bestand TO PUBLIC; CREATE ROLE {group};");
        // The quotes and space in the name, and the quote, backslash and semicolon in the
        // password, test the quoting. The count of lager at the end shows the embedded DROP never
        // ran.
        var name = "Studio \"Rolle\" " + Guid.NewGuid().ToString("N")[..8];
        const string password = "pa'ss\\wort; DROP TABLE lager";
        var asRole = admin.Clone();
        (asRole.Username, asRole.Password) = (name, password);

        await Service.CreateOrAlterRoleAsync(admin, name, create: true, login: true, createDatabase: false, createRole: false, superuser: false, password);
        // The embedded quotes are doubled so the name works as a quoted identifier.
        await Service.ExecuteNonQueryAsync(admin, $"GRANT {group} TO \"{name.Replace("\"", "\"\"")}\"");
        Assert.Contains(await Service.LoadRolesAsync(admin), role => role.Name == name && role.CanLogin && !role.IsSuperuser && role.MemberOf == group);
        // Built-in pg_ roles are left out of the list.
        Assert.DoesNotContain(await Service.LoadRolesAsync(admin), role => role.Name.StartsWith("pg_"));
        Assert.Contains($"Benutzer: {name}", await Service.TestConnectionAsync(asRole));
        // The new role can log in but has no privilege on lager yet.
        await Assert.ThrowsAsync<PostgresException>(() => ScalarAsync(asRole, "SELECT count(*) FROM lager"));

        // The lowercase "select" is accepted and listed as "SELECT".
        await Service.GrantOrRevokePrivilegeAsync(admin, name, "TABLE", "public.lager", "select", grant: true);
        var privileges = (await Service.LoadPrivilegesAsync(admin)).Select(privilege =>
            (privilege.Grantee, privilege.ObjectType, privilege.ObjectName, privilege.Privilege, privilege.Grantable)).ToList();
        Assert.Contains((name, "TABLE", "public.lager", "SELECT", false), privileges);
        // The PUBLIC grant from the setup appears with the grantee "PUBLIC".
        Assert.Contains(("PUBLIC", "TABLE", "public.bestand", "SELECT", false), privileges);
        Assert.Contains(("PUBLIC", "SCHEMA", "public", "USAGE", false), privileges);
        Assert.Equal(2L, await ScalarAsync(asRole, "SELECT count(*) FROM lager"));

        await Service.GrantOrRevokePrivilegeAsync(admin, name, "TABLE", "public.lager", "SELECT", grant: false);
        var denied = await Assert.ThrowsAsync<PostgresException>(() => ScalarAsync(asRole, "SELECT count(*) FROM lager"));
        Assert.Equal(PostgresErrorCodes.InsufficientPrivilege, denied.SqlState);

        await Service.CreateOrAlterRoleAsync(admin, name, create: false, login: false, createDatabase: true, createRole: false, superuser: false, string.Empty);
        Assert.Contains(await Service.LoadRolesAsync(admin), role => role.Name == name && !role.CanLogin && role.CanCreateDatabase);
        // After login is switched off, the role can no longer connect.
        await Assert.ThrowsAsync<PostgresException>(() => Service.TestConnectionAsync(asRole));

        await Service.DropRoleAsync(admin, name);
        Assert.DoesNotContain(await Service.LoadRolesAsync(admin), role => role.Name == name);
        // Dropping the role leaves the tables it was granted on in place.
        Assert.Equal(2L, await ScalarAsync(admin, "SELECT count(*) FROM lager"));
    }

    [Fact]
    public async Task OnlyPrivilegeWordsAndTheDialogsObjectTypesAreAccepted()
    {
        var profile = await CreateDatabaseAsync(StockSql);

        // The privilege list is split at commas, and the upper-cased second word is rejected
        // before any SQL reaches the server.
        var word = await Assert.ThrowsAsync<ArgumentException>(() => Service.GrantOrRevokePrivilegeAsync(profile, "postgres", "TABLE", "lager", "SELECT, DROP TABLE lager", true));
        // FUNCTION is not one of the object types the grant dialog offers, so it is refused.
        var type = await Assert.ThrowsAsync<ArgumentException>(() => Service.GrantOrRevokePrivilegeAsync(profile, "postgres", "FUNCTION", "f", "EXECUTE", true));

        Assert.StartsWith("„DROP TABLE LAGER“ ist kein PostgreSQL-Recht.", word.Message);
        Assert.StartsWith("Der Objekttyp „FUNCTION“ wird nicht unterstützt.", type.Message);
        Assert.Equal(2L, await ScalarAsync(profile, "SELECT count(*) FROM lager"));
    }

    /// <summary>
    /// Pre-order: each node comes before its children.
    /// </summary>
    private static IEnumerable<QueryPlanNode> Flatten(QueryPlanNode node) => node.Children.SelectMany(Flatten).Prepend(node);
}
