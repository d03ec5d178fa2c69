/*
 * Converts the XML text data of legacy timeline entities to and from key/value pairs.
 * GetValuesFromTextData reads each child element of the root and gives its local name, passed
 * through ToCamelCase, paired with its text. The writing side appends RelatedActivityId and Notes
 * after the ExpandoObject's entries and turns each key into an element name with ToPascalCase. It
 * wraps the elements in a root named from a schema prefix, the entity type name and "TextData".
 * Only the four schemas in TextDataRootPrefixBySchemaName can be written; any other schema gives
 * null.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ScreenshotStorage.Timelines.ChangeLogs.Schema;
namespace Oblatix.ManicTime.Server.LegacyTimelines;
public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
    {
        if (!string.IsNullOrEmpty(textData) && textData[0] == 65279)
        {
            // handle some strange BOM glitch with UTF-8 EF BB BF as 1-byte FEFF in UTF-16 that can't be handled by XML parser as whitespace
            textData = textData.Substring(1);
        }
        // This is an iterator, so parsing happens on first enumeration and malformed XML throws
        // there rather than at the call. Null or empty text yields no pairs.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
        {
            yield break;
        }
        foreach (var element in root.Elements())
        {
            // Self-closing elements and IsOvernightActivity are dropped, so they never reach the
            // returned values.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
            {
                continue;
            }
            object value;
            // RelatedActivityId becomes an int when it parses. For example, 42 gives the int 42,
            // while a value such as "x" stays a string.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId))
            {
                value = relatedActivityId;
            }
            else
            {
                value = element.Value;
            }
            yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
        }
    }
    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relactedActivityId, activityNotes, other);
    }
    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }
    /// <summary>
    /// Returns null when there is nothing to store or the schema is not in the prefix table.
    /// Otherwise it returns unindented XML on a single line.
    /// </summary>
    private static string? GetTextData(string schemaName, string entityTypeName, int? relactedActivityId, string? activityNotes, ExpandoObject? other)
    {
        // Skipping the root is allowed only when all three inputs are empty. A related id or notes
        // alone still produce XML.
        if (other == null || !other.Any())
        {
            if (relactedActivityId == null && activityNotes == null)
            {
                // Avoid wasting bytes on storing empty ceremonial root element in the database
                return null;
            }
        }
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            // Don't know how to serialize this schema
            return null;
        }
        // ExpandoObject is enumerated as its string-to-object pairs, and a null other becomes an
        // empty sequence.
        var valuesIncludingCore = (IEnumerable<KeyValuePair<string, object>>?)other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relactedActivityId != null)
        {
            // These keys are already Pascal case. They follow the ExpandoObject's entries, so
            // element order is other's entries, then RelatedActivityId, then Notes.
            valuesIncludingCore = valuesIncludingCore.Append(new KeyValuePair<string, object>("RelatedActivityId", relactedActivityId));
        }
        if (activityNotes != null)
        {
            valuesIncludingCore = valuesIncludingCore.Append(new KeyValuePair<string, object>("Notes", activityNotes));
        }
        // ToArray evaluates the appended sequence once, so it is not enumerated twice.
        var elements = valuesIncludingCore.Select(x => new XElement(x.Key.ToPascalCase(), x.Value)).ToArray();
        if (!elements.Any())
        {
            return null;
        }
        var rootName = GetTextDataRootName(schemaName, entityTypeName);
        return new XElement(rootName, elements).ToString(SaveOptions.DisableFormatting);
    }
    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
        {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }
        // XName converts implicitly from the string. For example, prefix "Tag" with entity type
        // "Group" gives the root name TagGroupTextData.
        return prefix + entityTypeName + "TextData";
    }
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };
}
