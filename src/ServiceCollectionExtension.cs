/*
 * Registers Hangfire so that, when its configuration is built, options of the caller's type supply
 * a connection string and, if it is not blank, SQLite job storage with per-job context access and
 * console output is set up.
 */
using System;
using Hangfire;
using Hangfire.Console;
using Hangfire.PerformContextAccessor;
using Hangfire.Storage.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace NET.Extensions.Hangfire.Sqlite
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddSqliteHangfire<THangfireOption>(
            this IServiceCollection services, 
            Func<THangfireOption, string> getConnectionString
            ) where THangfireOption : class, new()
        {
            // The callback receives the built service provider, so options are read from it rather
            // than when this method is called.
            services.AddHangfire((serviceProvider, config) =>
            {
                // GetRequiredService throws when no IOptions of this type is registered.
                var optionsAccessor = serviceProvider.GetRequiredService<IOptions<THangfireOption>>();
                var configuration = optionsAccessor?.Value;
                
                if (configuration == null)
                {
                    throw new Exception("無法取得 Hangfire 選項");
                }

                var connectionString = getConnectionString.Invoke(configuration);
                // A null, empty or whitespace string ends the callback, so this method applies no
                // storage, serializer or filter settings.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return;
                }

                // Each call returns the configuration, so these settings chain in this order.
                config.SetDataCompatibilityLevel(CompatibilityLevel.Version_180)
                    .UseSimpleAssemblyNameTypeSerializer()
                    .UseRecommendedSerializerSettings()
                    .UseSQLiteStorage(connectionString)
                    .UsePerformContextAccessorFilter()
                    .UseConsole()
                ;
            });

            return services;
        }
    }
}
