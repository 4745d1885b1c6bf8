using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace OnlineStorage.Http;

/// <summary>
/// Reads the caller and the multipart body of a request, for the API and the embedded routes alike.
/// </summary>
internal static class RequestHelper
{
    /// <summary>
    /// The signed-in user's name, or null for an anonymous caller.
    /// </summary>
    public static string GetRequestorName(this HttpContext context) =>
        context.User.Identity?.IsAuthenticated == true ? context.User.Identity.Name : null;

    /// <summary>
    /// The unquoted boundary of a multipart Content-Type; a missing one, or one longer than lengthLimit, is a bad request.
    /// </summary>
    public static string GetRequestBoundary(MediaTypeHeaderValue contentType, int lengthLimit)
    {
        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;

        if (string.IsNullOrWhiteSpace(boundary))
        {
            throw new BadHttpRequestException("Не указан boundary в Content-Type.");
        }

        if (boundary.Length > lengthLimit)
        {
            throw new BadHttpRequestException($"Длина boundary превышает {lengthLimit}.");
        }

        return boundary;
    }

    /// <summary>
    /// True for a form-data section that carries a file name.
    /// </summary>
    public static bool HasFileContentDisposition(ContentDispositionHeaderValue contentDisposition) =>
        contentDisposition != null
        && contentDisposition.DispositionType.Equals("form-data")
        && (!StringSegment.IsNullOrEmpty(contentDisposition.FileName)
            || !StringSegment.IsNullOrEmpty(contentDisposition.FileNameStar));
}
