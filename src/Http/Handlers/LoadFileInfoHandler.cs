/*
 * Exposes a GET endpoint that returns the stored information of one file. The mapped lambda binds
 * the id and app query values plus services and hands them to LoadFileInfo. LoadFileInfo resolves
 * the application name, builds a LoadFileInfoRequest, sends it through IOnlineStorage and copies
 * only FileInfo into the API response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    /// <summary>
    /// Загрузка информации о файле.
    /// 
    /// Обработчик ожидает входящий запрос методом GET по маршруту указанному в routePrefix, например /OnlineStorage/api/v1/info.
    /// Параметры:
    ///     - id: идентификатор файла. [обязательный параметр]
    ///     - app: имя приложения. [обязательный параметр]
    /// </summary>
    internal class LoadFileInfoHandler : OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // The route is routePrefix plus "info" with no separator, so the prefix must end in a
            // slash: "/OnlineStorage/api/v1/" gives "/OnlineStorage/api/v1/info".
            var route = app.MapGet(
                routePrefix + "info",
                async (
                        [FromQuery(Name = "id")] Guid fileId,
                        [FromQuery(Name = "app")] string applicationName,
                        HttpContext context,
                        IOnlineStorage onlineStorage,
                        CancellationToken cancellation) =>
                    await LoadFileInfo(fileId, applicationName, context, onlineStorage, cancellation)
            );

            // Authorization is added to this endpoint only when the caller of Map asks for it;
            // otherwise the route accepts anonymous requests.
            if (requireAuthorization)
            {
                route.RequireAuthorization();
            }
        }

        private static async Task<LoadFileInfoApiResponse> LoadFileInfo(
            Guid fileId, string applicationName,
            HttpContext context, IOnlineStorage onlineStorage,
            CancellationToken cancellation)
        {
            var requestedAppName = GetApplicationName(applicationName, context.Request);
            // GetApplicationName combines the query value with the request; a null, empty or
            // whitespace-only result stops the call before any storage request is built.
            if (string.IsNullOrWhiteSpace(requestedAppName))
            {
                throw new BadHttpRequestException("Не указан параметр ApplicationName в заголовке.");
            }

            var request = new LoadFileInfoRequest
            {
                FileId = fileId,
                RequestedApplication = requestedAppName,
                RequestorName = context.GetRequestorName(),
                RequestTime = GetRequestTime()
            };

            var response = await onlineStorage.SendRequest<LoadFileInfoResponse>(request, cancellation);

            return new LoadFileInfoApiResponse
            {
                FileInfo = response.FileInfo,
            };
        }
    }
}
