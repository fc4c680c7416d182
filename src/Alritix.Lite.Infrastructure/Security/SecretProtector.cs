using System.Security.Cryptography;
using System.Text;

namespace Alritix.Lite.Infrastructure.Security;

/// <summary>
/// Защита секретов (API-ключи, токены) с помощью Windows DPAPI (<see cref="DataProtectionScope.CurrentUser"/>).
/// Значения шифруются по выбранному пользователю и не могут быть расшифрованы на другом ПК или учётной записи.
/// Префикс `dpapi:v1:` маркирует зашифрованные значения, что обратно совместимо с плейнтекстом в БД.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Stored values without this exact prefix are treated as plaintext and returned undecrypted.
    /// </summary>
    private const string Prefix = "dpapi:v1:";

    // Опциональная доп. энтропия для усиления привязки к домену приложения.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlritixLite.DpapiSecret.v1");

    public static bool IsProtected(string? value)
        => !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Зашифровать значение. Если пустая строка — вернёт пустую строку. Уже зашифрованные — вернёт как есть.</summary>
    public static string Protect(string? value)
    {
        // Null and empty both become an empty string, so a cleared secret is stored empty, not
        // null.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Prefixed input is returned as is, so protecting a value twice does not wrap it twice.
        if (IsProtected(value)) return value!;
        var bytes = Encoding.UTF8.GetBytes(value);
        // Entropy and scope must match in Unprotect. The result only decrypts for the same Windows
        // user.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(protectedBytes);
    }

    /// <summary>Расшифровать значение. Плейнтекстовые (без префикса) значения возвращаются без изменений — для обратной совместимости.</summary>
    public static string Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!IsProtected(value)) return value!;
        try
        {
            var payload = value!.Substring(Prefix.Length);
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(payload), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Malformed Base64 and failed decryption both surface as InvalidOperationException,
            // with the cause as the inner exception.
            throw new InvalidOperationException(
                "Не удалось расшифровать секрет. Скорее всего, он был зашифрован на другом компьютере или под другой учётной записью Windows.", ex);
        }
    }
}
