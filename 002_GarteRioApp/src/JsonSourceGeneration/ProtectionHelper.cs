/*
 * Wraps Windows DPAPI with CurrentUser scope and no extra entropy, so only the same user account
 * can unprotect the data.
 */
using System.Security.Cryptography;

namespace JsonSourceGeneration;

internal static class ProtectionHelper
{
    public static byte[] Protect(ReadOnlySpan<byte> plain) =>
        ProtectedData.Protect(plain.ToArray(), null, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(ReadOnlySpan<byte> cipher) =>
        ProtectedData.Unprotect(cipher.ToArray(), null, DataProtectionScope.CurrentUser);

    public static bool LooksLikeJson(ReadOnlySpan<byte> data)
    {
        // Empty input returns false before data[0] is read, which would otherwise throw.
        if (data.Length == 0) return false;
        var first = data[0];
        return first == (byte)'[' || first == (byte)'{';
    }
}
