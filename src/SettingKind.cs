/// <summary>
/// Where an application access comes from; written to XML as ApiSource unless it is the default.
/// </summary>
internal enum SettingKind
{
    None,
    Local,
    Api
}
