/*
 * Registers the storage services for dependency injection and maps their HTTP endpoints.
 * AddOnlineStorageServices binds settings, lets a callback override them, and registers the
 * server, embedded client, store, path service and content type provider. It also caps request
 * body sizes from MaxFileSizeInMb. UseOnlineStorage or UseOnlineStorageEmbedded runs once the
 * container is built: each resolves the store early, maps a ping endpoint returning "Ready", then
 * maps either every IHttpRequestHandler found in the assembly or five fixed embedded handlers.
 * Authorization is required unless AllowAnonymous is set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using OnlineStorage.Http;
using OnlineStorage.Http.Embedded;
using OnlineStorage.Services;
using OnlineStorage.Store;
using OnlineStorage.Store.PostgreSql;
using OnlineStorage.Store.SqlServer;

namespace OnlineStorage;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class ServiceCollectionExtensionMethods
{
    public static IServiceCollection AddOnlineStorageServices(
        this IServiceCollection services,
        Action<OnlineStorageConfiguration> buildConfiguration = null)
    {
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<OnlineStorageServer>());
        
        // Binds the "OnlineStorage" section of the app configuration to the options.
        services.AddOptions<OnlineStorageConfiguration>().BindConfiguration("OnlineStorage");
        
        if (buildConfiguration != null)
        {
            // PostConfigure runs after the section binding, so values set by the callback override
            // the configuration.
            services.PostConfigure(buildConfiguration);
        }
        
        services.AddSingleton<IOnlineStorage, OnlineStorageServer>();
        services.AddSingleton<Http.Embedded.IOnlineStorageClient, EmbeddedOnlineStorageClient>();
        
        // The factory chooses the database only on first resolution, once the options are
        // available.
        services.AddSingleton<IOnlineStorageStore>(sp =>
        {
            var configuration = sp.GetRequiredService<IOptions<OnlineStorageConfiguration>>();

            // Any DataProvider value other than PostgreSql selects the SQL Server store.
            IOnlineStorageStore store = configuration.Value.DataProvider == DataProviderName.PostgreSql
                ? new PostgreSqlStore(configuration.Value.ConnectionString)
                : new SqlServerStore(configuration.Value.ConnectionString);

            // Runs once, as the Use... mappings build the store when the app starts.
            if (configuration.Value.UpdateDatabaseSchemaOnStartup)
            {
                // A service factory cannot be async, so it blocks on the schema update, and a
                // failure surfaces as an exception from resolving the store.
                store.UpdateSchema(CancellationToken.None).GetAwaiter().GetResult();
            }

            return store;
        });
        
        // The limit is in bytes: the default 30 MB gives 30 * 1024 * 1024 = 31457280 bytes for
        // multipart form bodies.
        services.AddOptions<FormOptions>().Configure<IOptions<OnlineStorageConfiguration>>(
            (FormOptions options, IOptions<OnlineStorageConfiguration> storageOptions) =>
                options.MultipartBodyLengthLimit = storageOptions.Value.MaxFileSizeInMb * 1024 * 1024);

        // Applies the same byte limit to whole request bodies under IIS.
        services.AddOptions<IISServerOptions>().Configure<IOptions<OnlineStorageConfiguration>>(
            (IISServerOptions options, IOptions<OnlineStorageConfiguration> storageOptions) =>
                options.MaxRequestBodySize = storageOptions.Value.MaxFileSizeInMb * 1024 * 1024);

        // HTTP request handlers
        services.AddAssemblyHttpRequestHandlers(typeof(IOnlineStorage).Assembly);

        // TryAdd keeps any content type provider the host registered earlier.
        services.TryAddSingleton<IContentTypeProvider, FileExtensionContentTypeProvider>();
        services.AddSingleton<IPathService, PathService>();

        return services;
    }

    /// <summary>
    /// Добавляет все классы имплементирующие интерфейс <see cref="IHttpRequestHandler"/>
    /// </summary>
    public static void AddAssemblyHttpRequestHandlers(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes())
        {
            // Interfaces and abstract classes cannot be created, so they are skipped.
            if (type.IsInterface || type.IsAbstract)
            {
                continue;
            }

            if (type.GetInterfaces().Any(x => x == typeof(IHttpRequestHandler)))
            {
                // A transient registration under the interface lets GetServices in
                // UseOnlineStorage return one instance per handler type.
                services.AddTransient(typeof(IHttpRequestHandler), type);
            }
        }
    }

    public static void UseOnlineStorage(this IEndpointRouteBuilder app, string route = "storage")
    {
        // Strips every trailing slash, so "storage//" becomes "storage", and a route made only of
        // slashes becomes empty.
        while (route != null && route.EndsWith('/'))
        {
            route = route[..^1];
        }

        // A null or empty route mounts the API at the root: "api/v2/files" instead of
        // "storage/api/v2/files".
        var appPath = string.IsNullOrEmpty(route)
            ? "api/v2/files"
            : $"{route}/api/v2/files";
        
        var configuration = app.ServiceProvider.GetRequiredService<IOptions<OnlineStorageConfiguration>>();
        // Builds the store now, so that its schema is updated as the app starts.
        app.ServiceProvider.GetRequiredService<IOnlineStorageStore>();
            
        var pingPath = string.IsNullOrEmpty(route) ? "ping" : $"{route}/ping";

        // The ping path follows the same rule: "storage/ping", or "ping" for an empty route.
        var pingBuilder = app.MapGet(pingPath, () => "Ready");
        if (!configuration.Value.AllowAnonymous)
        {
            pingBuilder.RequireAuthorization();
        }
        
        var handlers = app.ServiceProvider.GetServices<IHttpRequestHandler>();
        // appPath is never empty here, so handlers get a prefix ending in a slash, such as
        // "storage/api/v2/files/".
        appPath = string.IsNullOrEmpty(appPath)
            ? string.Empty
            : appPath + "/";
        foreach (var handler in handlers)
        {
            // The flag tells each handler whether its routes require authorization.
            handler.Map(app, appPath, !configuration.Value.AllowAnonymous);
        }
    }

    public static void UseOnlineStorageEmbedded(this IEndpointRouteBuilder app, string route = "storage")
    {
        // Unlike UseOnlineStorage, a null route falls back to "storage", while an empty string
        // still maps ping at the root.
        route ??= "storage";

        while (route != null && route.EndsWith('/'))
        {
            route = route[..^1];
        }
        
        var configuration = app.ServiceProvider.GetRequiredService<IOptions<OnlineStorageConfiguration>>();
        // Builds the store now, so that its schema is updated as the app starts.
        app.ServiceProvider.GetRequiredService<IOnlineStorageStore>();
            
        var pingPath = string.IsNullOrEmpty(route) ? "ping" : $"{route}/ping";

        var pingBuilder = app.MapGet(pingPath, () => "Ready");
        if (!configuration.Value.AllowAnonymous)
        {
            pingBuilder.RequireAuthorization();
        }

        // Computed once and passed to the five embedded handlers, which get the trimmed route
        // itself rather than an api/v2/files prefix.
        var requireAuthorization = !configuration.Value.AllowAnonymous;
        
        // Embedded endpoints
        UploadFileHandler.Map(app, route, requireAuthorization);
        DeleteFileHandler.Map(app, route, requireAuthorization);
        ViewFileHandler.Map(app, route, requireAuthorization);
        DownloadFileHandler.Map(app, route, requireAuthorization);
        StaticFileHandler.Map(app, route, requireAuthorization);
    }
}
