/// <summary>
/// A license key with the terms the license server gave it. Empty is the trial: no key, and the
/// trial's user limit.
/// </summary>
internal record LicenseInfo(LicenseKey Key, LicenseTerms Terms)
{
    public const int TrialMaxUsers = 3;

    public static readonly LicenseInfo Empty = new(LicenseKey.Empty, new LicenseTerms(true, null, TrialMaxUsers, null));
}
