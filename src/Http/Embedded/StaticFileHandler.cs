/*
 * Registers two GET endpoints under routePrefix + "/static", and both delegate to the static file
 * handler in the Http.Handlers namespace. One addresses a file by name alone. The other takes a
 * file id GUID plus a name of 3 to 100 characters. Authorization is added to both endpoints or to
 * neither.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

namespace OnlineStorage.Http.Embedded;

internal class StaticFileHandler
{
    public static void Map(
        IEndpointRouteBuilder app,
        string routePrefix,
        bool requireAuthorization)
    {
        // A single path segment after "/static" matches here; for example, with prefix "/files" a
        // request to /files/static/report.pdf calls the name-only overload.
        RouteHandlerBuilder getByFileNameBuilder = app.MapGet(
            routePrefix + "/static/{fileName}",
            async (
                [FromRoute(Name = "fileName")]
                    string fileName,
                HttpContext context,
                IOnlineStorage onlineStorage,
                IOptions<OnlineStorageConfiguration> configuration,
                IContentTypeProvider contentTypeProvider,
                CancellationToken cancellation) =>
                await OnlineStorage.Http.Handlers.StaticFileHandler.GetStaticFile(
                    fileName,
                    context,
                    onlineStorage,
                    contentTypeProvider,
                    cancellation));

        // A path with two segments after "/static" matches this route. A name shorter than 3 or
        // longer than 100 characters fails the route constraints. A first segment that is not a
        // GUID fails binding of the Guid parameter.
        RouteHandlerBuilder getByFileIdAndNameBuilder = app.MapGet(
            routePrefix + "/static/{fileId}/{fileName:minlength(3):maxlength(100)}",
            async (
                [FromRoute(Name = "fileId")]
                    Guid fileId,
                [FromRoute(Name = "fileName")]
                    string fileName,
                HttpContext context,
                IOnlineStorage onlineStorage,
                IContentTypeProvider contentTypeProvider,
                CancellationToken cancellation) =>
                await OnlineStorage.Http.Handlers.StaticFileHandler.GetStaticFile(
                    fileId,
                    fileName,
                    context,
                    onlineStorage,
                    contentTypeProvider,
                    cancellation));

        // One flag governs both routes, so the name-only and id-plus-name paths always share the
        // same access rule.
        if (requireAuthorization)
        {
            getByFileNameBuilder.RequireAuthorization();
            getByFileIdAndNameBuilder.RequireAuthorization();
        }
    }
}
