/*
 * License subclass from System.ComponentModel that only holds a key, a seat count and a holder
 * name; Dispose is empty because it holds no resources.
 */
using System.ComponentModel;

internal class ProductLicense(string licenseKey, int seatCount, string holderName) : License
{
    private readonly string _licenseKey = licenseKey;
    private readonly int _seatCount = seatCount;
    private readonly string _holderName = holderName;

    public override string LicenseKey => _licenseKey;
    public string HolderName => _holderName;
    public int SeatCount => _seatCount;

    public override void Dispose()
    {
    }
}
