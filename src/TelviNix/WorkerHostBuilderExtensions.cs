/*
 * Registers GeneratedFunctionMetadataProvider as the single IFunctionMetadataProvider on a host
 * builder, and provides an IAutoConfigureStartup that applies this registration to a host builder
 * it is given.
 */
using System.ComponentModel;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Azure.Functions.Worker.Core.FunctionMetadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TelviNix
{
    public static class WorkerHostBuilderFunctionMetadataProviderExtension
    {
        public static IHostBuilder ConfigureGeneratedFunctionMetadataProvider(this IHostBuilder builder)
        {
            // The callback is queued and runs only when the host is built.
            builder.ConfigureServices(s =>
            {
                // If a later registration also adds IFunctionMetadataProvider, the last one wins
                // when a single instance is resolved.
                s.AddSingleton<IFunctionMetadataProvider, GeneratedFunctionMetadataProvider>();
            });

            return builder;
        }
    }


    /// <summary>
    /// Hidden from IntelliSense completion.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class FunctionMetadataProviderAutoStartup : IAutoConfigureStartup
    {
        public void Configure(IHostBuilder hostBuilder)
        {
            hostBuilder.ConfigureGeneratedFunctionMetadataProvider();
        }
    }
}
