/*
 * Stores data protection key elements as AES-encrypted files in an EncryptionKeys folder under the
 * configured data directory, and reads them back for the key manager. A store encrypts one element
 * through XmlEncryptionHelper into one file per friendly name. A read decrypts every matching file
 * and drops the ones that fail. The helper's key and IV must be set before use; otherwise
 * StoreElement throws and each file read counts as a failed decryption.
 */
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Xml.Linq;

internal class FileSystemXmlRepository : IXmlRepository
{
    private readonly IGlobalAppSettingsSnapshot globalAppSettings;
    private readonly ILogger logger;

    public FileSystemXmlRepository(IGlobalAppSettingsSnapshot globalAppSettings, ILoggerFactory loggerFactory)
    {
        this.globalAppSettings = globalAppSettings;
        this.logger = loggerFactory.CreateLogger<FileSystemXmlRepository>();
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var directoryPath = GetDirectoryPath();

        // A missing folder means no keys are stored yet, not an error; the first store creates it.
        if (!directoryPath.Exists)
        {
            return Array.Empty<XElement>();
        }

        // Only top-level files ending in .encrypted.xml are read, and files that fail to decrypt
        // come back null and are filtered out before the cast.
        return directoryPath.EnumerateFileSystemInfos("*.encrypted.xml", SearchOption.TopDirectoryOnly)
            .Select(GetFileSystemInfoElement)
            .Where(x => x != null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        // Only letters, digits and hyphens pass, so the name cannot carry a path separator or dot
        // out of the folder: key-1a2b is accepted and key/../x throws.
        if (string.IsNullOrEmpty(friendlyName) || friendlyName.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
        {
            throw new InvalidOperationException("Invalid friendlyName: " + friendlyName + ".");
        }

        var directoryPath = GetDirectoryPath();

        // For key-1a2b this gives EncryptionKeys/key-1a2b.encrypted.xml, and storing the same name
        // again overwrites that file.
        var filePath = Path.Combine(directoryPath.FullName, friendlyName + ".encrypted.xml");

        directoryPath.Create();
        File.WriteAllBytes(filePath, XmlEncryptionHelper.Encrypt(element));
        logger.LogInformation("Storing data protection key element '" + friendlyName + "' in file '" + filePath);
    }

    private XElement GetFileSystemInfoElement(FileSystemInfo fileSystemInfo)
    {
        return GetElement(fileSystemInfo.FullName);
    }

    private XElement GetElement(string filePath)
    {
        XElement element = null;

        try
        {
            element = XmlEncryptionHelper.Decrypt(File.ReadAllBytes(filePath));
        }
        catch (Exception ex)
        {
            // A file that cannot be decrypted or parsed is logged and deleted, so it is not
            // retried on the next read. A changed key or IV will therefore remove every stored key
            // file. A file that cannot be read (locked, an IO error) is kept for the next read.
            logger.LogError(ex, "Failed parsing XElement from {Path}", filePath);
            if (ex is not IOException)
            {
                File.Delete(filePath);
            }
        }

        return element;
    }

    /// <summary>
    /// The path is rebuilt from the settings on every call rather than cached.
    /// </summary>
    private DirectoryInfo GetDirectoryPath()
    {
        return new DirectoryInfo(Path.Combine(globalAppSettings.DataDir(), "EncryptionKeys"));
    }
}
