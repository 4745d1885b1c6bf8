using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace OnlineStorage.Http.Handlers;

/// <summary>
/// Base of the API's handlers: each maps its own route, and reads the file id, the application
/// and the upload ticket from the query or the request headers.
/// </summary>
internal abstract class OnlineStorageHttpRequestHandler : IHttpRequestHandler
{
    public abstract void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization);

    /// <summary>
    /// The id from the query, else from the FileId header.
    /// </summary>
    protected static bool TryExtractFileId(out Guid fileId, Guid? fileIdFromQuery, HttpRequest request)
    {
        if (fileIdFromQuery.HasValue)
        {
            fileId = fileIdFromQuery.Value;
            return true;
        }

        return Guid.TryParse(request.Headers["FileId"], out fileId);
    }

    /// <summary>
    /// The application from the query, else from the ApplicationName header, or null.
    /// </summary>
    protected static string GetApplicationName(string applicationNameFromQuery, HttpRequest request) =>
        string.IsNullOrWhiteSpace(applicationNameFromQuery)
            ? request.Headers["ApplicationName"].FirstOrDefault()
            : applicationNameFromQuery;

    protected static bool TryExtractApplicationName(out string applicationName, string applicationNameFromQuery, HttpRequest request)
    {
        applicationName = GetApplicationName(applicationNameFromQuery, request);
        return !string.IsNullOrWhiteSpace(applicationName);
    }

    protected static bool TryExtractUploadTicket(out Guid uploadTicket, HttpRequest request) =>
        Guid.TryParse(request.Headers["UploadTicket"], out uploadTicket);

    /// <summary>
    /// Local time, as the clients stamp their requests.
    /// </summary>
    protected static DateTime GetRequestTime() => DateTime.Now;
}
