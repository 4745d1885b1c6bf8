/*
 * Exposes a GET endpoint at routePrefix + "/download" that takes the file id from query parameter
 * "id". It hands the download to the handler of the same name in OnlineStorage.Http.Handlers,
 * together with the configured application name, which is null when the options value is null.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;
using OnlineStorage.Http.Handlers;

namespace OnlineStorage.Http.Embedded
{
   internal class DownloadFileHandler
   {
      #region Handler mapping

      public static void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
      {
         var routeBuilder = app.MapGet(routePrefix + "/download",
            async ([FromQuery(Name = "id")] Guid fileId, HttpContext context, IOnlineStorage onlineStorage,
               IOptions<OnlineStorageConfiguration> configuration,
               IContentTypeProvider contentTypeProvider, CancellationToken cancellation) =>
            {
               // The name is fully qualified because the bare name DownloadFileHandler resolves to
               // this embedded class.
               return await OnlineStorage.Http.Handlers.DownloadFileHandler.DownloadFile(
                  fileId, configuration.Value?.ApplicationName, context, onlineStorage,
                  contentTypeProvider, cancellation);
            });

         if (requireAuthorization)
            routeBuilder.RequireAuthorization();
      }

      #endregion
   }
}
