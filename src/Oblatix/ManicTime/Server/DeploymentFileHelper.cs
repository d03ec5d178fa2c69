namespace Oblatix.ManicTime.Server;

public static class DeploymentFileHelper
{
    public static void GuardNotNull(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
    }
}
