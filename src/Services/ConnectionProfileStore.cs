/*
 * Loads and saves connection profiles as indented JSON in profiles.json under the data directory,
 * with enums written as names. SaveAsync turns each remembered password into a base64 DPAPI blob
 * bound to the current Windows user and rewrites the whole list. LoadAsync reverses this and fills
 * Password back in, so the plain password lives only in memory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PostgreSqlStudio.Models;

namespace PostgreSqlStudio.Services;

/// <summary>
/// Speichert die Verbindungsprofile als JSON. Passwörter werden nur auf Wunsch und nur mit DPAPI verschlüsselt abgelegt.
/// </summary>
public sealed class ConnectionProfileStore
{
    /// <summary>
    /// Shared with QueryHistoryService, so both JSON files use the same format.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static string FileName => Path.Combine(AppPaths.DataDirectory, "profiles.json");

    public async Task<List<ConnectionProfile>> LoadAsync()
    {
        if (!File.Exists(FileName))
        {
            return [];
        }

        await using var stream = File.OpenRead(FileName);
        // A file containing JSON null also yields an empty list.
        var profiles = await JsonSerializer.DeserializeAsync<List<ConnectionProfile>>(stream, JsonOptions) ?? [];
        // Blobs of profiles whose RememberPassword is off are skipped here, and the next save
        // clears them.
        foreach (var profile in profiles.Where(profile => profile.RememberPassword && !string.IsNullOrEmpty(profile.ProtectedPassword)))
        {
            var protectedBytes = Convert.FromBase64String(profile.ProtectedPassword!);
            try
            {
                profile.Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // Anderer Benutzer oder Rechner: nur dieses Passwort entfällt, das Profil bleibt.
            }
        }

        return profiles;
    }

    public async Task SaveAsync(IEnumerable<ConnectionProfile> profiles)
    {
        var list = profiles.ToList();
        foreach (var profile in list)
        {
            // Recomputed on every save, so switching RememberPassword off or clearing the password
            // removes the stored blob.
            profile.ProtectedPassword = profile.RememberPassword && !string.IsNullOrEmpty(profile.Password)
                ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(profile.Password), null, DataProtectionScope.CurrentUser))
                : null;
        }

        AppPaths.EnsureCreated();
        // File.Create truncates an existing file, so the list fully replaces the previous
        // contents.
        await using var stream = File.Create(FileName);
        await JsonSerializer.SerializeAsync(stream, list, JsonOptions);
    }
}
