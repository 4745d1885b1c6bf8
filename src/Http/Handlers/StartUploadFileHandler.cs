using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    /// <summary>
    /// Начало загрузки файла.
    /// 
    /// Обработчик ожидает входящий запрос методом POST по маршруту указанному в routePrefix, например /OnlineStorage/api/v1/startUpload.
    /// Имя клиентского приложения должно быть передано в запросе. Также название приложения будет проверено, что оно
    /// совпадает с тем, которое передано в заголовке запроса.
    /// Вместе с запросом в теле должна быть передана новая информация для файла в виде JSON.
    /// </summary>
    internal class StartUploadFileHandler: OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // Unlike the query-based handlers, this endpoint reads the id, file name, application
            // name and append flag from a JSON body.
            var route = app.MapPost(
                routePrefix + "startUpload",
                async (
                        [FromBody] StartUploadFileApiRequest request,
                        HttpContext context, IOnlineStorage onlineStorage,
                        IContentTypeProvider contentTypeProvider,
                        CancellationToken cancellation) =>
                    await StartUploadFile(request, context, onlineStorage, contentTypeProvider, cancellation)
            );

            if (requireAuthorization)
            {
                route.RequireAuthorization();
            }
        }

        private static async Task<StartUploadFileApiResponse> StartUploadFile(
            StartUploadFileApiRequest apiRequest,
            HttpContext context, IOnlineStorage onlineStorage,
            IContentTypeProvider contentTypeProvider,
            CancellationToken cancellation)
        {
            // The client sends no MIME type. It is derived from the extension of the supplied
            // FileName, so "report.pdf" gets the provider's mapping for .pdf.
            var mimeType = contentTypeProvider.GetContentTypeOrOctetStream(apiRequest.FileName);
            var request = new CreateUploadTicketRequest
            {
                FileId = apiRequest.FileId,
                FileName = apiRequest.FileName,
                ApplicationName = GetApplicationName(apiRequest.ApplicationName, context.Request),
                MimeType = mimeType,
                AllowAppend = apiRequest.AllowAppend,
                RequestorName = context.GetRequestorName()
            };

            // The upload ticket from storage is returned unchanged.
            var response = await onlineStorage.SendRequest<CreateUploadTicketResponse>(request, cancellation);

            return new StartUploadFileApiResponse
            {
                UploadTicket = response.UploadTicket
            };
        }
    }
}
