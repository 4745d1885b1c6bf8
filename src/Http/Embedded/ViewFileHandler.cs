/*
 * Registers GET routePrefix + "/view". The endpoint takes the file id from the "id" query
 * parameter and delegates to ViewFile in Http.Handlers, passing the configured ApplicationName,
 * which is null when the options value is null. Authorization is added only when
 * requireAuthorization is set.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace OnlineStorage.Http.Embedded;

internal class ViewFileHandler
{
    public static void Map(
        IEndpointRouteBuilder app,
        string routePrefix,
        bool requireAuthorization)
    {
        // Because fileId is a non-nullable Guid, a request with a missing or malformed "id" fails
        // binding before ViewFile runs.
        RouteHandlerBuilder getBuilder = app.MapGet(
            routePrefix + "/view",
            async (
                [FromQuery(Name = "id")]
                    Guid fileId,
                HttpContext context,
                IOnlineStorage onlineStorage,
                IOptions<OnlineStorageConfiguration> configuration,
                IContentTypeProvider contentTypeProvider,
                CancellationToken cancellation) =>
                await OnlineStorage.Http.Handlers.ViewFileHandler.ViewFile(
                    fileId,
                    configuration.Value?.ApplicationName,
                    context,
                    onlineStorage,
                    contentTypeProvider,
                    cancellation));

        if (requireAuthorization)
        {
            getBuilder.RequireAuthorization();
        }
    }
}
