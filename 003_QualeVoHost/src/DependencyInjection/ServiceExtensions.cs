using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using QualeVo.Core.Config;
using QualeVo.Core.Contracts;
using QualeVo.Core.Serialization;
using QualeVo.Host.Services.Grpc;
using QualeVo.Host.Services.Models;
using QualeVo.Host.Services.Session;

namespace QualeVo.Host.DependencyInjection;

public static class ServiceExtensions
{
    /// <summary>
    /// Registers the engine hosting services, configuration models, and session management.
    /// Must be called after the protocol config registration and before building the app.
    /// </summary>
    public static IServiceCollection AddQualeVoHost(
        this IServiceCollection services,
        EngineHostingConfig? hostingConfig = null,
        RuntimeConfig? runtimeConfig = null,
        OutputConfig? outputConfig = null,
        RuntimeProfilesConfig? runtimeProfilesConfig = null,
        ModelCatalogConfig? modelCatalog = null,
        PackageLayoutConfig? packageLayout = null,
        PolicyCompatibilityConfig? policyConfig = null,
        HelpersConfig? helpersConfig = null)
    {
        // Registers only the hosting config, using a default instance when none is given; the
        // other config parameters are accepted but not registered here.
        services.AddSingleton(hostingConfig ?? new EngineHostingConfig());

        return services;
    }

    /// <summary>
    /// Registers Vosk-specific service implementations in the DI container.
    /// </summary>
    public static IServiceCollection AddVoskSttProtocol(this IServiceCollection services)
    {
        // Session events serializer — protocol-specific state host implementation
        services.AddScoped<ISessionEventsSerializer, VoskSessionEventsSerializer>();
        services.AddSingleton<ISessionManager, VoskSessionManager>();

        return services;
    }

    /// <summary>
    /// Registers the Vosk gRPC service endpoint.
    /// </summary>
    public static void MapVoskGrpcService(this IEndpointRouteBuilder endpoints)
    {
        // gRPC also needs its own service registration, which is not done in this class; the
        // engine and session manager this service depends on must already be registered.
        endpoints.MapGrpcService<VoskSttServiceImpl>();
    }
}
