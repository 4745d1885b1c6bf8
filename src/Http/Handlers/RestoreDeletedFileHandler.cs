/*
 * Exposes a POST endpoint that asks the storage to bring back a file marked deleted. It follows
 * the same steps as the purge endpoint: the file id and then the application name are resolved
 * from the query values and the request, and a missing one raises a bad-request exception. A
 * RestoreDeletedFileRequest is then sent, and its Restored flag becomes the only field of the
 * reply.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    /// <summary>
    /// Восстановление удалённого файла.
    ///
    /// Обработчик ожидает входящий запрос методом Post по маршруту указанному в routePrefix, например /OnlineStorage/api/v1/restoreDeleted.
    /// Параметры:
    ///     - id: идентификатор файла. [обязательный параметр]
    ///     - app: имя приложения. [обязательный параметр]
    /// </summary>
    internal class RestoreDeletedFileHandler: OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // The route name is appended straight to routePrefix, e.g. "/OnlineStorage/api/v1/"
            // gives "/OnlineStorage/api/v1/restoreDeleted", and the nullable id lets a request
            // without the query value reach TryExtractFileId.
            var route = app.MapPost(
                routePrefix + "restoreDeleted",
                async (
                        [FromQuery(Name = "id")] Guid? fileId,
                        [FromQuery(Name = "app")] string applicationName,
                        HttpContext context,
                        IOnlineStorage onlineStorage,
                        CancellationToken cancellation) =>
                    await RestoreDeletedFile(fileId, applicationName, context, onlineStorage, cancellation)
            );

            if (requireAuthorization)
            {
                route.RequireAuthorization();
            }
        }
        
        private static async Task<RestoreDeletedFileApiResponse> RestoreDeletedFile(
            Guid? fileIdFromQuery, string applicationName,
            HttpContext context, IOnlineStorage onlineStorage,
            CancellationToken cancellation)
        {
            Guid fileId;
            // With neither an id nor an application name, the FileId message is the one reported,
            // since the id check runs first.
            if (!TryExtractFileId(out fileId, fileIdFromQuery, context.Request))
            {
                throw new BadHttpRequestException("Не указан параметр FileId в заголовке.");
            }

            string requestedAppName;
            if (!TryExtractApplicationName(out requestedAppName, applicationName, context.Request))
            {
                throw new BadHttpRequestException("Не указан параметр ApplicationName в заголовке.");
            }

            var request = new RestoreDeletedFileRequest
            {
                FileId = fileId,
                RequestedApplication = requestedAppName,
                RequestorName = context.GetRequestorName(),
                RequestTime = GetRequestTime()
            };

            // Restored is passed through unchanged; a false value is returned in the body rather
            // than as an error.
            var response = await onlineStorage.SendRequest<RestoreDeletedFileResponse>(request, cancellation);

            return new RestoreDeletedFileApiResponse
            {
                Restored = response.Restored,
            };
        }
    }
}
