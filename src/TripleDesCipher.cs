/*
 * Encrypts and decrypts strings with Triple DES, using UTF-8 bytes for text and Base64 for
 * ciphertext. Key and IV are static, process-wide state. Both SetKey and SetIv must run before
 * either conversion, or CheckState throws.
 */
using System.Security.Cryptography;

internal static class TripleDesCipher
{
    private static Func<byte[]>? _key;
    private static Func<byte[]>? _iv;

    internal static void SetKey(byte[] key)
    {
        _key = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _iv = () => iv;
    }

    internal static string Encrypt(string input)
    {
        CheckState();
        using var d = TripleDES.Create();
        using var enc = d.CreateEncryptor(_key!(), _iv!());
        var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
        var outputBytes = enc.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
        return Convert.ToBase64String(outputBytes);
    }

    internal static string Decrypt(string input)
    {
        CheckState();
        using var d = TripleDES.Create();
        using var dec = d.CreateDecryptor(_key!(), _iv!());
        // Input must be Base64 text produced by Encrypt with the same key and IV; otherwise
        // FromBase64String or the final transform throws.
        var inputBytes = Convert.FromBase64String(input);
        var outputBytes = dec.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
        return System.Text.Encoding.UTF8.GetString(outputBytes);
    }

    private static void CheckState()
    {
        if (_key == null || _iv == null) throw new InvalidOperationException(Strings.CannotCreateEncryptionObjects);
    }
}
