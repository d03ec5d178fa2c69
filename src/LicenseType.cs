/// <summary>
/// The kind of a license key. A trial is the state with no key (stored as "None"); a key with a
/// name and a code is the default local license.
/// </summary>
internal enum LicenseType
{
    None,
    Standard,
    Trial = None,
    DefaultLocalLicense = Standard,
}
