/*
 * Maps a GET endpoint that returns one stored file to the caller. The handler builds a
 * DownloadFileRequest from the query id, the resolved application name, the requestor and the
 * request time, sends it through IOnlineStorage, and turns a null response into 404. For a found
 * file it sets the MIME type from the file name, adds long-lived private caching when response
 * caching is active, copies metadata into response headers and returns the physical file with its
 * name as the download name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCaching;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    internal class DownloadFileHandler : OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            var builders = app.MapGet(routePrefix + "download", DownloadFile);

            if (requireAuthorization)
            {
                builders.RequireAuthorization();
            }
        }

        /// <summary>
        /// The id is a non-nullable Guid, so a missing or malformed id fails parameter binding
        /// before this body runs.
        /// </summary>
        public static async Task<IResult> DownloadFile(
            [FromQuery(Name = "id")] 
            Guid fileId,
            [FromQuery(Name = "app")]
            string applicationName,
            HttpContext context,
            IOnlineStorage onlineStorage,
            IContentTypeProvider contentTypeProvider,
            CancellationToken cancellation)
        {
            var downloadRequest = new DownloadFileRequest
            {
                FileId = fileId,
                RequestedApplication = GetApplicationName(applicationName, context.Request),
                RequestorName = RequestHelper.GetRequestorName(context),
                RequestTime = GetRequestTime()
            };

            var downloadResponse =
                await onlineStorage.SendRequest(downloadRequest, cancellation);

            // A file that is not found gives 404.
            if (downloadResponse == null)
            {
                return Results.NotFound();
            }

            // The stored MIME type is replaced by what the content type provider gives for the
            // file name, and that value also becomes the response content type.
            downloadResponse.FileMetadata.MimeType =
                contentTypeProvider.GetContentTypeOrOctetStream(downloadResponse.FileMetadata.Name);

            var responseCachingFeature =
                context.Features.Get<IResponseCachingFeature>();

            // The feature is present only when response caching middleware runs. The max age is
            // 60*60*24*365 = 31,536,000 seconds, one year, and cached entries vary by the id query
            // key.
            if (responseCachingFeature != null)
            {
                responseCachingFeature.VaryByQueryKeys =new string[]  {"id"};
                context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
                {
                    Private = true,
                    MaxAge = TimeSpan.FromSeconds(60 * 60 * 24 * 365)
                };
            }

            // HeaderValue percent-encodes values that are not ASCII, so "café" goes out as
            // "caf%C3%A9".
            context.Response.Headers["ApplicationName"] = HeaderValue(downloadResponse.FileMetadata.ApplicationName);
            context.Response.Headers["Creator"] = HeaderValue(downloadResponse.FileMetadata.Creator);
            context.Response.Headers["CreationTime"] =
                downloadResponse.FileMetadata.CreationTime.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The hash bytes are sent as Base64, so 32 bytes become a 44-character string.
            context.Response.Headers["SHA256"] = Convert.ToBase64String(downloadResponse.FileMetadata.SHA256);

            return Results.File(
                downloadResponse.PhysicalFilePath,
                downloadResponse.FileMetadata.MimeType,
                downloadResponse.FileMetadata.Name);
        }

        /// <summary>
        /// A header carries only ASCII, so a value with other characters goes out percent-encoded as UTF-8.
        /// </summary>
        private static string HeaderValue(string value) =>
            value == null || System.Text.Ascii.IsValid(value) ? value : Uri.EscapeDataString(value);
    }
}
