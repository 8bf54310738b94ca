/*
 * The default IMembershipStorage: the credentials as JSON, encrypted with DPAPI for the current
 * Windows user, in the user's local app data. Load gives null when nothing is saved.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace OaPlatform.Desktop;

public sealed class ProtectedMembershipStorage : IMembershipStorage
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OaPlatform", "membership.bin");

    public MembershipCredentials? Load()
    {
        if (!File.Exists(FilePath)) return null;
        var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<MembershipCredentials>(json);
    }

    public void Save(MembershipCredentials value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(value);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
    }
}
