using System.Text;

/// <summary>
/// Fills the encrypted and decrypted password bytes of an application access on first use.
/// </summary>
internal static class LazyLoader
{
    public static void Load(ApplicationAccess access)
    {
        var encrypted = access.RsaProvider.Encrypt(Encoding.UTF8.GetBytes(access.Password ?? string.Empty), true);
        access.EncryptedPassword = encrypted;
        access.DecryptedPassword = access.RsaProvider.Decrypt(encrypted, true);
    }
}
