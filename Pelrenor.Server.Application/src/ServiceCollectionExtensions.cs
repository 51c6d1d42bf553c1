using Microsoft.Extensions.DependencyInjection;

namespace Pelrenor.Server.Application;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the in-memory run store and the batch run service as singletons, so every consumer
    /// shares one set of stored runs.
    /// </summary>
    public static IServiceCollection AddPelrenorServerApplication(this IServiceCollection services)
    {
        services.AddSingleton<IBatchRunStore, InMemoryBatchRunStore>();
        services.AddSingleton<BatchRunService>();
        return services;
    }
}
