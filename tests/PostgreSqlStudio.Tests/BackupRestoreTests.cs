using PostgreSqlStudio.Services;
using static PostgreSqlStudio.Tests.TestServer;

namespace PostgreSqlStudio.Tests;

public class BackupRestoreTests
{
    private readonly PgToolsService _tools = new();

    [Fact]
    public async Task BackupRestoredWithCleanIntoAnotherDatabaseHoldsTheSameRows()
    {
        var source = await CreateDatabaseAsync("CREATE TABLE artikel (id int PRIMARY KEY, name text); INSERT INTO artikel VALUES (1, 'Stift'), (2, 'Heft');");
        // The target already holds row 9, so the final check only passes if the clean restore
        // removed it and left just the two source rows.
        var target = await CreateDatabaseAsync("CREATE TABLE artikel (id int PRIMARY KEY, name text); INSERT INTO artikel VALUES (9, 'alt');");
        var fileName = Path.GetTempFileName();

        var backup = await _tools.BackupAsync(source, _tools.FindPgDump()!, fileName);
        var restore = await _tools.RestoreAsync(target, _tools.FindPgRestore()!, fileName, clean: true, noOwner: true);

        Assert.True(backup.Successful, backup.Output);
        Assert.True(restore.Successful, restore.Output);
        Assert.Equal("1 Stift, 2 Heft", await ScalarAsync(target, "SELECT string_agg(id || ' ' || name, ', ' ORDER BY id) FROM artikel"));
    }

    [Fact]
    public async Task MissingProgramOrBackupFileFailsBeforeAnythingStarts()
    {
        var missingFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".backup");

        // The path comes from a fresh GUID, so the file never exists; the restore must throw
        // before any process is started.
        var restore = await Assert.ThrowsAsync<FileNotFoundException>(() => _tools.RestoreAsync(Profile(), _tools.FindPgRestore()!, missingFile, false, true));
        // The pg_dump path does not exist, so the backup must throw before it writes anything; the
        // last assertion checks the output file was never created.
        var backup = await Assert.ThrowsAsync<FileNotFoundException>(() => _tools.BackupAsync(Profile(), "/nicht/vorhanden/pg_dump", missingFile));

        Assert.Equal($"Die Sicherungsdatei „{missingFile}“ wurde nicht gefunden.", restore.Message);
        Assert.StartsWith("pg_dump wurde nicht gefunden.", backup.Message);
        Assert.False(File.Exists(missingFile));
    }

    [Fact]
    public async Task WrongPasswordMakesPgDumpFailWithItsMessage()
    {
        var profile = Profile();
        profile.Password = "falsch";

        // pg_dump's own error text must reach Output unchanged, because the assertion looks for
        // the server's English message.
        var result = await _tools.BackupAsync(profile, _tools.FindPgDump()!, Path.GetTempFileName());

        Assert.False(result.Successful);
        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("password authentication failed", result.Output);
    }
}
