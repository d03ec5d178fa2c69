/*
 * Encrypts and decrypts XML elements with AES, using one process-wide key and IV held in static
 * delegates. SetKeyMaterial and SetIvMaterial must both run before Encrypt or Decrypt. Each call
 * then builds a fresh Aes instance, so no cipher state is shared between calls.
 */
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
    private static Func<byte[]> encryptionKeyGetter;
    private static Func<byte[]> encryptionIvGetter;

    internal static void SetKeyMaterial(byte[] encryptionKey)
    {
        // The caller's array is captured, not copied, so later changes to it change the key.
        encryptionKeyGetter = () => encryptionKey;
    }

    internal static void SetIvMaterial(byte[] encryptionIv)
    {
        encryptionIvGetter = () => encryptionIv;
    }

    public static byte[] Encrypt(XElement element)
    {
        byte[] result;

        if (encryptionKeyGetter == null || encryptionIvGetter == null)
        {
            throw new InvalidOperationException("Use AesEncryption.Initialize first");
        }

        using (var aesAlg = Aes.Create())
        using (var encryptor = aesAlg.CreateEncryptor(encryptionKeyGetter(), encryptionIvGetter()))
        using (var outputStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write))
        {
            element.Save(cryptoStream);
            // This writes the final padded block; without it the last block would be missing from
            // the result.
            cryptoStream.FlushFinalBlock();
            result = outputStream.ToArray();
            outputStream.Position = 0;
        }

        return result;
    }

    public static XElement Decrypt(byte[] byteArray)
    {
        XElement result;

        if (encryptionKeyGetter == null || encryptionIvGetter == null)
        {
            throw new InvalidOperationException("Use AesEncryption.Initialize first");
        }

        using (Aes aesAlg = Aes.Create())
        using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(encryptionKeyGetter(), encryptionIvGetter()))
        using (var outputStream = new MemoryStream())
        using (var cryptoStream = new CryptoStream(outputStream, decryptor, CryptoStreamMode.Write)) 
        {
            cryptoStream.Write(byteArray);
            // This strips the padding. A wrong key or IV, or damaged bytes, can fail here or in
            // the Load below.
            cryptoStream.FlushFinalBlock();
            outputStream.Position = 0;
            result = XElement.Load(outputStream);
        }

        return result;
    }
}
