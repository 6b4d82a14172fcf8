/*
 * Small results for SQL safety warnings, presented PostgreSQL errors and external tool runs;
 * confirmation is required once any warning exists.
 */
namespace PostgreSqlStudio.Models;

public sealed class SqlSafetyResult
{
    public List<string> Warnings { get; } = [];
    public bool RequiresConfirmation => Warnings.Count > 0;
}

public sealed record PostgreSqlErrorPresentation(string Message, string? Recommendation);

public sealed record PgToolResult(bool Successful, int ExitCode, string Output);
