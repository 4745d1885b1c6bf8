/*
 * Registers HTTP endpoints under a route prefix, optionally requiring authorization.
 */
using Microsoft.AspNetCore.Routing;

namespace OnlineStorage.Http;

interface IHttpRequestHandler
{
    void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization);
}
