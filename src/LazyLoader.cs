using System.Text;

/// <summary>
/// Fills the encrypted and decrypted comment bytes of a report option on first use.
/// </summary>
internal static class LazyLoader
{
    public static void Load(ReportOptions options)
    {
        var encrypted = options.SigningKey.Encrypt(Encoding.UTF8.GetBytes(options.Comment ?? string.Empty), true);
        options.Thumbnail = encrypted;
        options.Attachment = options.SigningKey.Decrypt(encrypted, true);
    }
}
