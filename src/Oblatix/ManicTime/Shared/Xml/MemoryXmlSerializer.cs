/*
 * Writes a value as XML into memory through one shared XmlSerializer per type T. The XML is
 * written as UTF-8 without a byte-order mark and is then decoded back into a string.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>
/// Serializes to an XML string, declared as UTF-8.
/// </summary>
public class MemoryXmlSerializer<T>
{
    private static readonly XmlSerializer Serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, so all of its output is flushed.
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = omitXmlDeclaration, Indent = indent }))
        {
            // A set holding only the empty name leaves out the default xsi and xsd namespace
            // declarations; null keeps them.
            Serializer.Serialize(writer, value, omitNamespaces ? new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }) : null);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
