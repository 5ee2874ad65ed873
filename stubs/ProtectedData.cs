// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), which throws off Windows.
// The Api project compiles it in place of the package only when it is not built on Windows, so that
// SessionStore can save the session there. It protects for real: AES-GCM with a random key per user,
// kept in a file under the user's local application-data folder, readable by that user only.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
}

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Данные повреждены.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] Key()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ralvadex-protected-data");
        var path = Path.Combine(dir, "user.key");
        if (File.Exists(path))
            return File.ReadAllBytes(path);
        Directory.CreateDirectory(dir);
        // Written aside and moved into place, so that two processes starting at once agree on one key.
        var temp = path + "." + Guid.NewGuid().ToString("N");
        using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            fs.Write(RandomNumberGenerator.GetBytes(32));
        }
        try
        {
            File.Move(temp, path);
        }
        catch (IOException)
        {
            File.Delete(temp);
        }

        return File.ReadAllBytes(path);
    }
}
