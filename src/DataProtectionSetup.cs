/*
 * Registers data protection key storage on non-Windows hosts: keys pass through a no-op XML
 * encryptor into the container's file repository.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionSetup
{
    public static void AddAutofacKeyManagement(this IServiceCollection serviceCollection, IContainer container)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        serviceCollection.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                options.XmlEncryptor = new NullXmlEncryptor();
                // The repository is resolved when the options are first built, not when this
                // method runs.
                options.XmlRepository = container.Resolve<FileSystemXmlRepository>();
            });
    }
}
