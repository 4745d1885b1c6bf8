/*
 * Lets host code wrap file deletion: the interceptor receives the file id, the requestor, the HTTP
 * request and a delegate to continue with.
 */
using Microsoft.AspNetCore.Http;

namespace OnlineStorage.Http.Embedded;

public delegate Task DeleteFileHandlerDelegate(Guid fileId, CancellationToken cancellation);

public interface IDeleteFileInterceptor
{
    Task DeleteFile(Guid fileId, string requestor, DeleteFileHandlerDelegate handler, HttpRequest request, CancellationToken cancellation);
}
