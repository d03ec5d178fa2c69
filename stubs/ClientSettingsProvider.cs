// Stand-in for the license server, which is not part of this project. It knows no key and no
// holder, so every license key is refused and only the trial works.

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Asks the license server about a license name and key.
/// </summary>
internal class ClientSettingsProvider
{
    /// <summary>
    /// The terms of a name and key, or null when the license server refuses them.
    /// </summary>
    public LicenseTerms ParseLicenseKey(string name, string code) => null;

    /// <summary>
    /// The holder the license server knows by a name and key, or null when it knows none.
    /// </summary>
    public ProductLicense SelectUserByLicenseType(string name, string code) => null;
}
