/*
 * Exposes a POST endpoint that asks the storage to permanently remove a file already marked
 * deleted. PurgeDeletedFile resolves the file id and then the application name from the query
 * values and the request, throwing a bad-request exception for whichever is missing first. It then
 * sends a PurgeDeletedFileRequest and returns only the Purged flag.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    /// <summary>
    /// Уничтожение удалённого файла.
    ///
    /// Обработчик ожидает входящий запрос методом Post по маршруту указанному в routePrefix, например /OnlineStorage/api/v1/purgeDeleted.
    /// Параметры:
    ///     - id: идентификатор файла. [обязательный параметр]
    ///     - app: имя приложения. [обязательный параметр]
    /// </summary>
    internal class PurgeDeletedFileHandler: OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // The id is bound as Guid? so a request without an id query value still reaches the
            // handler, letting TryExtractFileId look elsewhere in the request.
            var route = app.MapPost(
                routePrefix + "purgeDeleted",
                async (
                        [FromQuery(Name = "id")] Guid? fileId,
                        [FromQuery(Name = "app")] string applicationName,
                        HttpContext context,
                        IOnlineStorage onlineStorage,
                        CancellationToken cancellation) =>
                    await PurgeDeletedFile(fileId, applicationName, context, onlineStorage, cancellation)
            );

            if (requireAuthorization)
            {
                route.RequireAuthorization();
            }
        }
        
        private static async Task<PurgeDeletedFileApiResponse> PurgeDeletedFile(
            Guid? fileIdFromQuery, string applicationName,
            HttpContext context, IOnlineStorage onlineStorage,
            CancellationToken cancellation)
        {
            Guid fileId;
            // The id is checked before the application name, so a request missing both fails with
            // the FileId message.
            if (!TryExtractFileId(out fileId, fileIdFromQuery, context.Request))
            {
                throw new BadHttpRequestException("Не указан параметр FileId в заголовке.");
            }

            string requestedAppName;
            if (!TryExtractApplicationName(out requestedAppName, applicationName, context.Request))
            {
                throw new BadHttpRequestException("Не указан параметр ApplicationName в заголовке.");
            }

            var request = new PurgeDeletedFileRequest
            {
                FileId = fileId,
                RequestedApplication = requestedAppName,
                RequestorName = context.GetRequestorName(),
                RequestTime = GetRequestTime()
            };

            // Purged is copied from the storage response as is; this method doesn't turn a false
            // result into an error status.
            var response = await onlineStorage.SendRequest<PurgeDeletedFileResponse>(request, cancellation);

            return new PurgeDeletedFileApiResponse
            {
                Purged = response.Purged,
            };
        }
    }
}
