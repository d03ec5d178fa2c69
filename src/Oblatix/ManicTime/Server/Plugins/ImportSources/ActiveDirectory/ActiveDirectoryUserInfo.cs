namespace Oblatix.ManicTime.Server.Plugins.ImportSources.ActiveDirectory;

public enum ADAttribute
{
    SamAccountName,
    DisplayName
}

/// <summary>
/// A user found in Active Directory: its domain and the attributes read for it.
/// </summary>
public record ActiveDirectoryUserInfo(string Domain, IReadOnlyDictionary<ADAttribute, string> DirectoryAttributes)
{
    public string GetAttributeString(ADAttribute attribute) => DirectoryAttributes.GetValueOrDefault(attribute);
}
