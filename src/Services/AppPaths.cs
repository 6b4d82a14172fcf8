/*
 * Fixes where the app keeps its data: a PostgreSqlStudio folder under the user's local application
 * data, with a Logs folder inside it that EnsureCreated makes before any write.
 */
namespace PostgreSqlStudio.Services;

public static class AppPaths
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "PostgreSqlStudio");

    public static string LogDirectory { get; } = Path.Combine(DataDirectory, "Logs");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
