/*
 * Builds connection profiles from environment variables and gives each test a freshly created
 * database, optionally seeded with setup SQL. The returned profile is then passed to ScalarAsync
 * to read single values back.
 */
using Npgsql;
using PostgreSqlStudio.Models;
using PostgreSqlStudio.Services;

namespace PostgreSqlStudio.Tests;

/// <summary>
/// The PostgreSQL server that .ci/run starts; each test gets a database of its own.
/// </summary>
public static class TestServer
{
    public static readonly PostgreSqlDatabaseService Service = new();

    public static ConnectionProfile Profile(string database = "postgres") => new()
    {
        Name = "Test",
        Host = Setting("STUDIO_TEST_HOST"),
        Port = int.Parse(Setting("STUDIO_TEST_PORT")),
        Database = database,
        Username = Setting("STUDIO_TEST_USER"),
        Password = Setting("STUDIO_TEST_PASSWORD"),
        SslMode = SslMode.Disable
    };

    public static async Task<ConnectionProfile> CreateDatabaseAsync(string setupSql = "")
    {
        // The 32-hex-digit GUID without hyphens is cut to 12 characters, keeping the name
        // lowercase and valid unquoted.
        var name = "studio_" + Guid.NewGuid().ToString("N")[..12];
        // The new database is created over a connection to the default database.
        await Service.ExecuteNonQueryAsync(Profile(), "CREATE DATABASE " + name);
        var profile = Profile(name);
        // An empty string skips seeding.
        if (setupSql.Length > 0)
        {
            await Service.ExecuteNonQueryAsync(profile, setupSql);
        }

        return profile;
    }

    public static async Task<object?> ScalarAsync(ConnectionProfile profile, string sql)
    {
        var result = await Service.ExecuteAsync(profile, sql, 10, 30, CancellationToken.None);
        // Takes the first cell of the first row of the first result set, which fails if the query
        // returns no rows.
        var value = result.ResultSets[0].Rows[0][0];
        // The service's null marker becomes a real null.
        return value is DatabaseNullValue ? null : value;
    }

    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests through bash .ci/run, which starts the PostgreSQL server.");
}
