/*
 * Maps a POST endpoint that asks the storage to delete one file permanently, identified by a file
 * id and an application name. Both values are resolved by base-class helpers from the query value
 * and the request. If either is missing, the handler throws BadHttpRequestException before
 * anything is sent. Otherwise a DeleteFilePermanentlyRequest, stamped with the requestor and the
 * request time, goes to IOnlineStorage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Handlers
{
    internal class DeleteFilePermanentlyHandler : OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // The route is the prefix joined directly to the segment, so a prefix of "files/"
            // gives "files/deletePermanently".
            var builders = app.MapPost(routePrefix + "deletePermanently", DeleteFilePermanently);

            if (requireAuthorization)
            {
                builders.RequireAuthorization();
            }
        }

        /// <summary>
        /// The id is a nullable Guid, so an absent query value still reaches TryExtractFileId
        /// instead of failing parameter binding.
        /// </summary>
        private static async Task DeleteFilePermanently(
            [FromQuery(Name = "id")] Guid? fileIdFromQuery,
            [FromQuery(Name = "app")]
            string applicationName,
            HttpContext context,
            IOnlineStorage onlineStorage,
            CancellationToken cancellation)
        {
            if (!TryExtractFileId(out var fileId, fileIdFromQuery, context.Request))
            {
                throw new BadHttpRequestException(
                    "Не указан параметр FileId в заголовке.");
            }

            if (!TryExtractApplicationName(out var application, applicationName, context.Request))
            {
                throw new BadHttpRequestException(
                    "Не указан параметр ApplicationName в заголовке.");
            }

            var deleteRequest = new DeleteFilePermanentlyRequest
            {
                FileId = fileId,
                RequestedApplication = application,
                RequestorName = RequestHelper.GetRequestorName(context),
                RequestTime = GetRequestTime(),
            };

            // The handler returns no value, so a completed send ends in an empty success response.
            await onlineStorage.SendRequest(deleteRequest, cancellation);
        }
    }
}
