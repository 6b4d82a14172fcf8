using PostgreSqlStudio.Services;
using PostgreSqlStudio.ViewModels;

namespace PostgreSqlStudio.Tests;

public class FoundationTests
{
    [Fact]
    public async Task AsyncCommandDoesNotRunTwiceAtOnce()
    {
        var release = new TaskCompletionSource();
        var runs = 0;
        var command = new AsyncRelayCommand(async () =>
        {
            runs++;
            await release.Task;
        });

        // The first run waits on release, so the command is still busy while CanExecute and
        // Execute are called below.
        var first = command.ExecuteAsync();
        var canRunAgain = command.CanExecute(null);
        // This call comes while the first run is busy, so it must not start a second run; runs
        // stays 1.
        command.Execute(null);
        release.SetResult();
        await first;

        Assert.False(canRunAgain);
        Assert.Equal(1, runs);
        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void ErrorsAreAppendedToTheLogFolder()
    {
        var marker = Guid.NewGuid().ToString();

        LogService.Error("Test " + marker, new InvalidOperationException("Ursache " + marker));
        LogService.Error("Zweiter Eintrag " + marker, new TimeoutException());

        // Every log file is read because the file name is not fixed; the GUID marker separates
        // this run's entries from older ones.
        var log = string.Join("\n", Directory.GetFiles(AppPaths.LogDirectory).Select(File.ReadAllText));
        Assert.Contains("Test " + marker, log);
        Assert.Contains("System.InvalidOperationException: Ursache " + marker, log);
        Assert.Contains("Zweiter Eintrag " + marker, log);
    }
}
