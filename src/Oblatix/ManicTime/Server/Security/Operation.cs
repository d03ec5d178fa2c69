namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    UiAccess,
    UiReportsAccess,
    EditSettings,
    CreateSetup,
    EditTimelines
}
