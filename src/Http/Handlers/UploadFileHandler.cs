/*
 * Exposes a POST endpoint at routePrefix + "upload" that takes a multipart request and stores its
 * first file section through IOnlineStorage. A FileId header is required. If an upload ticket is
 * also present, the section is sent as a chunk bound to that ticket. Otherwise UploadFileDirect
 * sends a complete UploadFileRequest with the name, MIME type, application and requestor taken
 * from the request. Both paths wrap the resulting metadata in a FileMetadataApiResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Options;
using OnlineStorage.Http.Handlers;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers;

#region Handler implementation

internal class UploadFileHandler : OnlineStorageHttpRequestHandler
{
   #region OnlineStorageHttpRequestHandler implementations

   /// <summary>
   /// Binds the context and services, unwraps FormOptions, and enables authorization only when
   /// requested.
   /// </summary>
   public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
   {
      var routeBuilder = app.MapPost(
         routePrefix + "upload",

         async Task<FileMetadataApiResponse> (
            HttpContext context, IOnlineStorage onlineStorage, IContentTypeProvider contentTypeProvider,
            IOptions<FormOptions> formOptions, CancellationToken cancellation) =>
            await UploadFile(context, onlineStorage, contentTypeProvider, formOptions.Value, cancellation));

      if (requireAuthorization)
         routeBuilder.RequireAuthorization();
   }

   #endregion

   #region Private functions

   /// <summary>
   /// Rejects the request when the FileId header is missing, then chooses the chunk path or the
   /// direct path depending on whether a ticket was sent.
   /// </summary>
   private static async Task<FileMetadataApiResponse> UploadFile(
      HttpContext context, IOnlineStorage onlineStorage, IContentTypeProvider contentTypeProvider,
      FormOptions formOptions, CancellationToken cancellation)
   {
      // HTTP Header:
      // FileId: идентификатор нового файла.
      // UploadTicket. При чанковом сохранении - обязательно.

      if (!TryExtractFileId(out var fileId, null, context.Request))
         throw new BadHttpRequestException("Не указан параметр FileId в заголовке.");

      // With no ticket, UploadFileDirect reads the FileId header again by itself.
      if (!TryExtractUploadTicket(out var uploadTicket, context.Request))
         // Если не передан upload-ticket, значит файл сохранятется напрямую без чанков...
         return await UploadFileDirect(
            context, onlineStorage, contentTypeProvider, formOptions, cancellation);


      // Сохраняем чанк в хранилище

      var boundary = RequestHelper.GetRequestBoundary(
         MediaTypeHeaderValue.Parse(context.Request.ContentType),
         formOptions.MultipartBoundaryLengthLimit);

      // The boundary comes from the Content-Type header, limited by MultipartBoundaryLengthLimit,
      // and the reader streams straight from the request body.
      var reader = new MultipartReader(boundary, context.Request.Body);


      // Only the first section is read; a body with no sections is rejected as a bad request.
      var section = await reader.ReadNextSectionAsync(cancellation)
         ?? throw new BadHttpRequestException("Некорректный запрос.");

      if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var fileContentDisposition))
         throw new BadHttpRequestException("Некорректный запрос.");

      // The section must carry a file content disposition; any other part is rejected.
      if (!RequestHelper.HasFileContentDisposition(fileContentDisposition))
         throw new BadHttpRequestException("Некорректный запрос.");

      // A chunk request sets only the id, the ticket and the section stream; it sets no name, MIME
      // type, application or time.
      var request = new UploadFileRequest()
      {
         FileId = fileId,
         UploadTicket = uploadTicket,
         FileStream = section.Body
      };

      var response = await onlineStorage.SendRequest<UploadFileResponse>(request, cancellation);
      return new FileMetadataApiResponse() { FileMetadata = response.FileMetadata };
   }

   /// <summary>
   /// The direct path parses the multipart body the same way as the chunk path, but it fills in the
   /// file description itself instead of relying on a ticket.
   /// </summary>
   private static async Task<FileMetadataApiResponse> UploadFileDirect(
      HttpContext context, IOnlineStorage onlineStorage, IContentTypeProvider contentTypeProvider,
      FormOptions formOptions, CancellationToken cancellation)
   {
      // Сохраняем сразу весь файл в хранилище.
      // UploadTicket в httpContext будет равен null.

      if (!TryExtractFileId(out var fileId, null, context.Request))
         throw new BadHttpRequestException("Не указан параметр FileId в заголовке.");

      var boundary = RequestHelper.GetRequestBoundary(
         MediaTypeHeaderValue.Parse(context.Request.ContentType),
         formOptions.MultipartBoundaryLengthLimit);

      var reader = new MultipartReader(boundary, context.Request.Body);

      var section = await reader.ReadNextSectionAsync(cancellation)
         ?? throw new BadHttpRequestException("Некорректный запрос.");

      if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var fileContentDisposition))
         throw new BadHttpRequestException("Некорректный запрос.");

      if (!RequestHelper.HasFileContentDisposition(fileContentDisposition))
         throw new BadHttpRequestException("Некорректный запрос.");

      // The file name comes from the content disposition; when that value is null, "unknown" is
      // used.
      var fileName = fileContentDisposition.FileName.Value ?? "unknown";
      // The MIME type is derived from that file name by the content type provider.
      var mimeType = contentTypeProvider.GetContentTypeOrOctetStream(fileName);

      // The application name is taken from the request, since no explicit value is passed;
      // RequestTime is the server's local time.
      var request = new UploadFileRequest()
      {
         FileId = fileId,
         FileName = fileName,
         ApplicationName = GetApplicationName(null, context.Request),
         MimeType = mimeType,
         RequestorName = RequestHelper.GetRequestorName(context),
         FileStream = section.Body,
         RequestTime = DateTime.Now
      };

      var response = await onlineStorage.SendRequest<UploadFileResponse>(request, cancellation);
      return new FileMetadataApiResponse() { FileMetadata = response.FileMetadata };
   }

   #endregion
}

#endregion
