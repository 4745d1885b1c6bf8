/*
 * Serves stored files directly over GET, either by a name made of the file id with an optional
 * extension or by an id followed by the exact stored name. Both GetStaticFile overloads share one
 * process-wide cache of download responses keyed by file id and requested application, and they
 * call IOnlineStorage only on a cache miss. Each overload checks the requested name against the
 * stored metadata and replies with the physical file plus caching, Last-Modified and ETag headers.
 * RemoveFromCache is the only code here that drops entries, clearing every application's entry for
 * one file.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    /// <summary>
    /// Загрузка статического файла.
    ///
    /// Обработчик ожидает входящий запрос методом GET по маршруту указанному в routePrefix, например /OnlineStorage/api/v1/static.
    /// Параметры маршрута:
    ///     - fileName: имя файла в виде идентификатора файла с необязательным расширением.
    /// Либо:
    ///     - fileId: идентификатор файла.
    ///     - fileName: имя файла.
    /// </summary>
    internal class StaticFileHandler: OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // The one-segment route takes a name like "{id}.png"; the two-segment route below is a
            // separate pattern, so a path with both an id and a name never matches this one.
            app.MapGet(
                routePrefix + "static/{fileName}",
                async (
                    [FromRoute(Name = "fileName")] string fileName,
                    HttpContext context, IOnlineStorage onlineStorage,
                    IContentTypeProvider contentTypeProvider,
                    CancellationToken cancellation) =>
                    await GetStaticFile(fileName, context, onlineStorage, contentTypeProvider, cancellation)
            );

            // The name segment must be 3 to 100 characters long; a shorter or longer one doesn't
            // match this route at all.
            app.MapGet(
                routePrefix + "static/{fileId}/{fileName:minlength(3):maxlength(100)}",
                async (
                    [FromRoute(Name = "fileId")] Guid fileId,
                    [FromRoute(Name = "fileName")] string fileName,
                    HttpContext context, IOnlineStorage onlineStorage,
                    IContentTypeProvider contentTypeProvider,
                    CancellationToken cancellation) =>
                    await GetStaticFile(fileId, fileName, context, onlineStorage, contentTypeProvider, cancellation)
            );
        }

        /// <summary>
        /// Responses by file id and the application asked for, as the storage checks it; a file's
        /// entries go when it is deleted.
        /// </summary>
        private static readonly ConcurrentDictionary<(Guid FileId, string? Application), DownloadFileResponse?> _responseCache = new ConcurrentDictionary<(Guid FileId, string? Application), DownloadFileResponse?>();

        /// <summary>
        /// Drops the cached responses of a file, so that one deleted is no longer served.
        /// </summary>
        internal static void RemoveFromCache(Guid fileId)
        {
            // Keys on ConcurrentDictionary returns a snapshot, so removing entries inside the loop
            // is allowed; the file's entry for each application is removed.
            foreach (var key in _responseCache.Keys.Where(x => x.FileId == fileId))
            {
                _responseCache.TryRemove(key, out _);
            }
        }

        public static async Task<IResult> GetStaticFile(
            Guid fileId, string fileName,
            HttpContext context, IOnlineStorage onlineStorage,
            IContentTypeProvider contentTypeProvider,
            CancellationToken cancellation)
        {
            // The application name for the key is taken without a query value, so the same file
            // requested under different applications is cached and checked separately.
            var cacheKey = (fileId, GetApplicationName(null, context.Request));
            if (!_responseCache.TryGetValue(cacheKey, out var response))
            {
                var request = new DownloadFileRequest
                {
                    FileId = fileId,
                    RequestedApplication = GetApplicationName(null, context.Request),
                    RequestorName = context.GetRequestorName(),
                    RequestTime = GetRequestTime()
                };

                response = await onlineStorage.SendRequest<DownloadFileResponse>(request, cancellation);

                // A null response is not stored, so a file that wasn't found is looked up again on
                // the next request.
                if (response != null)
                {
                    _responseCache[cacheKey] = response;
                }
            }
            
            if (response == null)
            {
                return Results.NotFound();
            }

            // The name in the URL must equal the stored name ignoring case: for a stored
            // "Photo.JPG", "photo.jpg" is served and "photo.png" gets 404.
            if (!string.Equals(response.FileMetadata.Name, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound();
            }

            var mimeType = contentTypeProvider.GetContentTypeOrOctetStream(response.FileMetadata.Name);

            //Cache-Control: public, max-age=604800
            context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
            {
                Public = true,
                MaxAge = TimeSpan.FromSeconds(604800)
            };

            // Range requests are enabled only for media types, e.g. "video/mp4" or "audio/mpeg"
            // gives true and "image/png" gives false.
            var enableRangeProcess = mimeType.StartsWith("video/") || mimeType.StartsWith("audio/");

            // The ETag is the file id's 16 bytes in Base64 (24 characters with padding) inside
            // quotes, and Last-Modified is the creation time, so clients can send conditional
            // requests against them.
            return Results.File(response.PhysicalFilePath, response.FileMetadata.MimeType, null,
                new DateTimeOffset(response.FileMetadata.CreationTime), new EntityTagHeaderValue("\"" + Convert.ToBase64String(response.FileMetadata.Id.ToByteArray()) + "\""),
                enableRangeProcess);
        }

        public static async Task<IResult> GetStaticFile(
            string fileName,
            HttpContext context, IOnlineStorage onlineStorage,
            IContentTypeProvider contentTypeProvider,
            CancellationToken cancellation)
        {
            // The name without its extension must parse as a Guid; "readme.txt" gives 404 before
            // any storage call.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out var fileId))
            {
                return Results.NotFound();
            }

            // Path.GetExtension keeps the dot, e.g. ".png", and returns an empty string when there
            // is no extension.
            var ext = Path.GetExtension(fileName);

            var cacheKey = (fileId, GetApplicationName(null, context.Request));
            if (!_responseCache.TryGetValue(cacheKey, out var response))
            {
                var request = new DownloadFileRequest
                {
                    FileId = fileId,
                    RequestedApplication = GetApplicationName(null, context.Request),
                    RequestorName = context.GetRequestorName(),
                    RequestTime = GetRequestTime()
                };

                response = await onlineStorage.SendRequest<DownloadFileResponse>(request, cancellation);

                if (response != null)
                {
                    _responseCache[cacheKey] = response;
                }
            }

            if (response == null)
            {
                return Results.NotFound();
            }

            // An extension is optional: the bare id serves the file, while "{id}.png" is served
            // only if the stored name also ends in ".png", ignoring case.
            if (!string.IsNullOrEmpty(ext) && !string.Equals(Path.GetExtension(response.FileMetadata.Name), ext, StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound();
            }

            var mimeType = contentTypeProvider.GetContentTypeOrOctetStream(response.FileMetadata.Name);

            //Cache-Control: public, max-age=604800
            context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue()
            {
                Public = true,
                MaxAge = TimeSpan.FromSeconds(604800)
            };

            var enableRangeProcess = mimeType.StartsWith("video/") || mimeType.StartsWith("audio/");

            return Results.File(response.PhysicalFilePath, response.FileMetadata.MimeType, null,
                new DateTimeOffset(response.FileMetadata.CreationTime), new EntityTagHeaderValue("\"" + Convert.ToBase64String(response.FileMetadata.Id.ToByteArray()) + "\""),
                enableRangeProcess);
        }
    }
}
