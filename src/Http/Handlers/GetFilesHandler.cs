/*
 * Maps a GET endpoint at the bare route prefix that returns one page of files stored for an
 * application. It resolves the application name and rejects a blank one, then normalises skip and
 * take. It sends a GetFilesRequest through IOnlineStorage and wraps the returned files in
 * GetFilesApiResponse.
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
    internal class GetFilesHandler : OnlineStorageHttpRequestHandler
    {
        public override void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
        {
            // Trailing slashes are trimmed so the list sits at the prefix itself, so "files/" maps
            // to "files".
            var builders = app.MapGet(routePrefix.TrimEnd('/'), GetFiles);

            if (requireAuthorization)
            {
                builders.RequireAuthorization();
            }
        }

        private static async Task<GetFilesApiResponse> GetFiles(
            [FromQuery(Name = "skip")] int? skip,
            [FromQuery(Name = "take")] int? take,
            [FromQuery(Name = "app")]
            string applicationName,
            HttpContext context,
            IOnlineStorage onlineStorage,
            CancellationToken cancellation)
        {
            var application = GetApplicationName(applicationName, context.Request);

            if (string.IsNullOrWhiteSpace(application))
            {
                throw new BadHttpRequestException(
                    "Не указан параметр ApplicationName в заголовке.");
            }

            // A take that is missing, zero or negative becomes 100, and skip is clamped at 0, so
            // take=-1 gives Take 100.
            var resultTake = take ?? 100;
            var getFilesRequest = new GetFilesRequest
            {
                RequestedApplication = application,
                RequestorName = RequestHelper.GetRequestorName(context),
                RequestTime = GetRequestTime(),
                Skip = Math.Max(skip ?? 0, 0),
                Take = resultTake <= 0 ? 100 : resultTake,
            };

            var getFilesResponse = await onlineStorage.SendRequest(getFilesRequest, cancellation);

            return new GetFilesApiResponse
            {
                Files = getFilesResponse.Files
            };
        }
    }
}
