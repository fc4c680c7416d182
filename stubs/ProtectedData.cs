// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. It is compiled into Alritix.Lite.Infrastructure only
// when the build does not run on Windows; on Windows the real package is used.
// Values are sealed with AES-GCM under a key derived from the user, the machine and the entropy,
// so a value protected by another user or machine, or altered, fails with CryptographicException.
using System.Text;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize))
        {
            aes.Encrypt(nonce, userData, cipher, tag);
        }

        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not a protected value.");
        }

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagSize);
        aes.Decrypt(
            encryptedData.AsSpan(0, NonceSize),
            encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize),
            plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
    {
        var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : string.Empty;
        var secret = Encoding.UTF8.GetBytes($"{owner}\0{Environment.MachineName}");
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, entropy ?? [], Encoding.UTF8.GetBytes("Alritix.Lite.ProtectedData"));
    }
}
