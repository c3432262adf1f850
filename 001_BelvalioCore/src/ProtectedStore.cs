using System.Security.Cryptography;
using System.Text;

namespace Belvalio.Core;

/// <summary>
/// DPAPI-encrypted token at rest. Considered defence against leaking the plaintext file, not
/// against an attacker already running as the user — they could call the same API we do.
/// </summary>
public static class ProtectedStore
{
    public static void SaveToken(string token)
    {
        AppPaths.Ensure();
        // CurrentUser scope means only the same Windows user can decrypt the file.
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(AppPaths.TokenFile, protectedBytes);
    }

    public static string? LoadToken()
    {
        if (!File.Exists(AppPaths.TokenFile)) return null;
        try
        {
            // A file from another user, machine or a damaged write reads as no token, so the user
            // simply signs in again.
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.TokenFile), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch { return null; }
    }

    public static void ClearToken()
    {
        if (File.Exists(AppPaths.TokenFile)) File.Delete(AppPaths.TokenFile);
    }
}
