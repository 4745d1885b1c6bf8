/*
 * Looks up a MIME type for a file name through an IContentTypeProvider. It returns
 * application/octet-stream when the name is null or no type is found.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace OnlineStorage;

internal static class ContentTypeProviderExtensionMethods
{
    private static readonly string _octetStreamContentType = "application/octet-stream";
    /// <summary>
    /// Возвращает MIME-тип для указанного имени файла
    /// </summary>
    public static string GetContentTypeOrOctetStream(this IContentTypeProvider self, string fileName)
    {
        if (fileName == null || false == self.TryGetContentType(fileName, out string contentType)) {
            return _octetStreamContentType;
        }
        // This guards against a provider that reports success but gives a null type.
        return contentType ?? _octetStreamContentType;
    }
}
