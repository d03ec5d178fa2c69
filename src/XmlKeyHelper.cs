using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Creates the RSA provider of an application access and writes and reads its key and byte elements.
/// </summary>
internal static class XmlKeyHelper
{
    public static RSACryptoServiceProvider CreateRsaCryptoServiceProvider()
    {
        return new RSACryptoServiceProvider(2048);
    }

    public static void Write(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        writer.WriteElementString(elementName, rsa.ToXmlString(includePrivateParameters));
    }

    public static void Read(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        rsa.FromXmlString(reader.ReadElementString(elementName));
    }

    public static byte[] Read(XmlReader reader, string elementName)
    {
        return Convert.FromBase64String(reader.ReadElementString(elementName));
    }
}
