/*
 * Stores one Steam user name and password per install folder, encrypted with Windows data
 * protection for the current user, in a file under local app data named by a SHA-256 hash of the
 * normalized folder path. Save joins the two values with a newline before encrypting, and TryRead
 * splits them back apart. Forget deletes the file. Every method finds the file through PathFor, so
 * differing case or a trailing backslash on the same folder reach one file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorroZo;

// Keeps the Steam login for one install folder, encrypted for the current Windows user.
internal static class SteamLoginVault
{
    public static bool Has(string installRoot) => File.Exists(PathFor(installRoot));

    public static void Save(string installRoot, string user, string password)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(user + "\n" + password), Entropy(), DataProtectionScope.CurrentUser);
        var path = PathFor(installRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    public static bool TryRead(string installRoot, out string user, out string password)
    {
        user = "";
        password = "";
        var path = PathFor(installRoot);
        if (!File.Exists(path)) return false;
        try
        {
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(), DataProtectionScope.CurrentUser);
            var text = Encoding.UTF8.GetString(raw);
            var split = text.IndexOf('\n');
            // Rejects text with no newline or an empty user (split of 0 or -1) and an empty
            // password (newline as last character); for "bob\npw" split is 3 and length 6, so it
            // passes.
            if (split <= 0 || split >= text.Length - 1) return false;
            user = text[..split];
            password = text[(split + 1)..];
            return user.Length > 0 && password.Length > 0;
        }
        catch
        {
            // Wrong user, or the file was written on another machine.
            return false;
        }
    }

    public static void Forget(string installRoot)
    {
        var path = PathFor(installRoot);
        if (File.Exists(path)) File.Delete(path);
    }

    static string PathFor(string installRoot)
    {
        // "C:\Servers\A3\" and "c:\servers\a3" both become "c:\servers\a3", so they hash to the
        // same file name.
        var key = Path.GetFullPath(installRoot).TrimEnd('\\').ToLowerInvariant();
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroZo", "steam-logins", id + ".bin");
    }

    /// <summary>
    /// Protect and Unprotect must get the same entropy; if it changes, files saved before cannot be
    /// decrypted and TryRead returns false.
    /// </summary>
    static byte[] Entropy() => Encoding.UTF8.GetBytes("DorroZo.SteamLogin.v1");
}
