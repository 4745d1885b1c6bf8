/*
 * Exposes a GET endpoint that returns a file's metadata with its MIME type filled in.
 * LoadFileMetadata sends a DownloadFileRequest through IOnlineStorage and replaces
 * FileMetadata.MimeType with the type IContentTypeProvider derives from the stored file name. It
 * returns only FileMetadata, so the physical path in the download response is not part of the
 * reply.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    /// <summary>
    /// Загрузка метаданных файла.
    /// 
    /// Обработчик ожидает входящий запрос методом GET по маршруту указанному в routePrefix, например /OnlineStorage/api/v1/meta.
    /// Параметры:
    ///     - id: идентификатор файла. [обязательный параметр]
    ///     - app: имя приложения. [обязательный параметр]
    /// </summary>
    internal class LoadFileMetadataHandler : OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // The full route is routePrefix followed directly by "meta", e.g.
            // "/OnlineStorage/api/v1/" plus "meta".
            var route = app.MapGet(
                routePrefix + "meta",
                async (
                        [FromQuery(Name = "id")] Guid fileId,
                        [FromQuery(Name = "app")] string applicationName,
                        HttpContext context,
                        IOnlineStorage onlineStorage,
                        IContentTypeProvider contentTypeProvider,
                        CancellationToken cancellation) =>
                    await LoadFileMetadata(fileId, applicationName, context, onlineStorage, contentTypeProvider, cancellation)
            );

            if (requireAuthorization)
            {
                route.RequireAuthorization();
            }
        }

        private static async Task<FileMetadataApiResponse> LoadFileMetadata(
            Guid fileId, string applicationName,
            HttpContext context, IOnlineStorage onlineStorage,
            IContentTypeProvider contentTypeProvider,
            CancellationToken cancellation)
        {
            // The application name from GetApplicationName is passed on as returned, with no check
            // in this method.
            var request = new DownloadFileRequest
            {
                FileId = fileId,
                RequestedApplication = GetApplicationName(applicationName, context.Request),
                RequestorName = context.GetRequestorName(),
                RequestTime = GetRequestTime()
            };

            var response = await onlineStorage.SendRequest<DownloadFileResponse>(request, cancellation);
            // The MIME type is set on the response object from storage before it is returned, and
            // it comes from the stored name rather than any request value; e.g. a stored name
            // "report.pdf" gives whatever type the provider maps to ".pdf".
            response.FileMetadata.MimeType = contentTypeProvider.GetContentTypeOrOctetStream(response.FileMetadata.Name);

            return new FileMetadataApiResponse
            {
                FileMetadata = response.FileMetadata,
            };
        }
    }
}
