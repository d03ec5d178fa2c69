/// <summary>
/// Message texts shown by the ciphers.
/// </summary>
internal static class Strings
{
    public const string CannotCreateEncryptionObjects = "Cannot create encryption objects: the key and IV are not set.";
}
