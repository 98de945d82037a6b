/*
 * Sets up ASP.NET Core data protection on non-Windows hosts only, storing keys through the
 * container's FileSystemXmlRepository; on Windows it returns without registering anything.
 */
using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionExtensions
{
    public static void ConfigureDataProtection(this IServiceCollection collection, IContainer ioc)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        collection.AddDataProtection()
            .AddKeyManagementOptions(options =>
            {
                // The null encryptor adds no encryption at this layer, because the repository
                // AES-encrypts each key file when writing it.
                options.XmlEncryptor = new NullXmlEncryptor();
                options.XmlRepository = ioc.Resolve<FileSystemXmlRepository>();
            });
    }
}
