using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCaching;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using OnlineStorage.Http.Handlers;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers;

#region Handler implementation


/// <summary>
/// Обработчик получения файла. 
/// </summary>
/// <remarks>
/// API для получения файла используется на сервере при обращении к файлам через сервер. 
/// </remarks>
internal class ViewFileHandler : OnlineStorageHttpRequestHandler
{
   #region OnlineStorageHttpRequestHandler

   /// <summary>
   /// Maps GET "view", which returns a stored file inline so that browsers display it instead of
   /// saving it.
   /// </summary>
   public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
   {
      var routeBuilder = app.MapGet(routePrefix + "view", ViewFile);

      if (requireAuthorization)
         routeBuilder.RequireAuthorization();
   }

   #endregion

   #region API methods

   /// <summary>
   /// Получить файл по его GUID'у. 
   /// </summary>
   /// <param name="fileId">GUID файла, который необходимо вернуть.</param>
   /// <param name="applicationName">Имя приложения. Приложения могут пользоваться одним хранилищем, но у каждого
   /// приложения свой набор файлов.</param>
   public static async Task<IResult> ViewFile(
      [FromQuery(Name = "id")] Guid fileId,
      [FromQuery(Name = "app")] string? applicationName,
      HttpContext context, IOnlineStorage onlineStorage, IContentTypeProvider contentTypeProvider,
      CancellationToken cancellation)
   {
      var request = new DownloadFileRequest()
      {
         FileId = fileId,
         RequestedApplication = GetApplicationName(applicationName, context.Request),
         RequestorName = RequestHelper.GetRequestorName(context),
         RequestTime = GetRequestTime()
      };

      var response = await onlineStorage.SendRequest<DownloadFileResponse>(request, cancellation);

      // Опредеояем mime-type файла по его имени и указываем получателю данных
      var mimeType = contentTypeProvider.GetContentTypeOrOctetStream(response.FileMetadata.Name);
      // The MIME type is recomputed from the stored file name on every request, and the metadata
      // value is overwritten.
      response.FileMetadata.MimeType = mimeType;

      // Изображения кэшируются в браузерах.
      var cachingFeature = context.Features.Get<IResponseCachingFeature>();
      // Cache headers are set only when response caching middleware is present; without it the
      // file is served with no Cache-Control.
      if (cachingFeature != null)
      {
         // The cache varies only by "id", so requests that differ only in "app" share one cached
         // entry.
         cachingFeature.VaryByQueryKeys = new[] { "id" };

         // 31536000 seconds is 365 days; private keeps shared proxies from caching the response.
         context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
         {
            Private = true,
            MaxAge = TimeSpan.FromSeconds(31536000)
         };
      }


      // Добавляем в заголовок имя файла.
      var contentDispositionHeader = new ContentDispositionHeaderValue("inline");
      contentDispositionHeader.SetHttpFileName(response.FileMetadata.Name);
      context.Response.Headers[HeaderNames.ContentDisposition] = contentDispositionHeader.ToString();

      // Range requests are enabled only for video and audio, so players can seek; other types are
      // always sent whole.
      return Results.File(
         response.PhysicalFilePath,
         response.FileMetadata.MimeType,
         enableRangeProcessing: mimeType.StartsWith("video/") || mimeType.StartsWith("audio/"));
   }

   #endregion
}

#endregion
