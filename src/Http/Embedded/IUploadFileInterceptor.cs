/*
 * Lets host code wrap uploads: the interceptor sees the stream, the requestor and the HTTP
 * request, and must return file metadata, which the handler delegate passed to it also produces.
 */
using Microsoft.AspNetCore.Http;

namespace OnlineStorage.Http.Embedded;

public delegate Task<FileMetadata> UploadFileHandlerDelegate(FileContentStream file, CancellationToken cancellation);

public interface IUploadFileInterceptor
{
    Task<FileMetadata> UploadFile(FileContentStream file, string requestor, UploadFileHandlerDelegate handler, HttpRequest request, CancellationToken cancellation);
}
