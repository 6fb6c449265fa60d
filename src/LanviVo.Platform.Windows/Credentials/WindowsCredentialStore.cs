/*
 * Keeps one user name and password pair for the current Windows user in a file under local
 * application data, encrypted with DPAPI in CurrentUser scope and with the bytes of CredentialPath
 * as extra entropy. Saving encrypts and writes the pair, reading decrypts and splits it, and
 * clearing deletes the file; all three run synchronously and return completed tasks.
 */
using System.Security.Cryptography;
using System.Text;
using LanviVo.Core.Interfaces;

namespace LanviVo.Platform.Windows.Credentials;

public class WindowsCredentialStore : ICredentialStore
{
    private const string CredentialPath = "LanviVo";

    private static string CredentialFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CredentialPath, "credentials.dat");

    public Task<(string UserName, string Password)?> GetCredentialsAsync()
    {
        var path = CredentialFilePath;
        if (!File.Exists(path))
            return Task.FromResult<(string, string)?>(null);

        try
        {
            var data = File.ReadAllBytes(path);
            // Unprotect needs the same entropy and the same Windows user as Protect in
            // SaveCredentialsAsync, otherwise it throws CryptographicException.
            var protectedData = ProtectedData.Unprotect(data, Encoding.UTF8.GetBytes(CredentialPath), DataProtectionScope.CurrentUser);
            // Splitting into at most two parts keeps any newline inside the password, e.g.
            // "ann\npa\nss" gives user "ann" and password "pa\nss"; decrypted text without a
            // newline yields null.
            var parts = Encoding.UTF8.GetString(protectedData).Split('\n', 2);
            return Task.FromResult(parts.Length == 2 ? (parts[0], parts[1]) : ((string, string)?)null);
        }
        catch (CryptographicException)
        {
            // A file that cannot be decrypted, such as one written by another user, is deleted so
            // later reads return null until the next save.
            File.Delete(path);
            return Task.FromResult<(string, string)?>(null);
        }
    }

    public Task SaveCredentialsAsync(string userName, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialFilePath)!);
        var userData = $"{userName}\n{password}";
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(userData),
            Encoding.UTF8.GetBytes(CredentialPath), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CredentialFilePath, protectedData);
        return Task.CompletedTask;
    }

    public Task ClearCredentialsAsync()
    {
        var path = CredentialFilePath;
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }
}
