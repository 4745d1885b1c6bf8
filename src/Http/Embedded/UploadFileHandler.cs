/*
 * Accepts a multipart upload. The handler reads only the first section of the body, requires it to
 * be a file part, and uploads its stream under a newly generated id. Registered
 * IUploadFileInterceptor instances form a chain: each receives the next step as a callback, built
 * by the nested Interceptor class from the rest of the list. The last step calls the storage
 * client directly with no partition or application name. The response carries only the stored
 * file's id.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace OnlineStorage.Http.Embedded;

internal class UploadFileHandler
{
    /// <summary>
    /// Maps POST routePrefix + "/upload"; it is open to anonymous callers unless requireAuthorization
    /// adds a policy to the builder.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
    {
        // A new UploadFileHandler is built for each request because it holds that request's
        // HttpContext. The interceptors are copied to a list so they can be indexed and skipped.
        RouteHandlerBuilder builder = app.MapPost(
            routePrefix + "/upload",
            async (
                HttpContext context,
                IOnlineStorageClient onlineStorage,
                IEnumerable<IUploadFileInterceptor> interceptors,
                IOptions<FormOptions> formOptions,
                CancellationToken cancellation) =>
                await new UploadFileHandler(context, onlineStorage)
                    .Handle(interceptors.ToList(), formOptions.Value, cancellation));

        if (requireAuthorization)
        {
            builder.RequireAuthorization();
        }
    }

    private readonly HttpContext _context;
    private readonly IOnlineStorageClient _onlineStorage;

    public UploadFileHandler(HttpContext context, IOnlineStorageClient onlineStorage)
    {
        _context = context;
        _onlineStorage = onlineStorage;
    }

    public async Task<FileId> Handle(
        List<IUploadFileInterceptor> interceptors,
        FormOptions formOptions,
        CancellationToken cancellation)
    {
        // The boundary comes from the Content-Type header, and RequestHelper checks it against
        // FormOptions.MultipartBoundaryLengthLimit.
        var multipartBoundary =
            RequestHelper.GetRequestBoundary(
                MediaTypeHeaderValue.Parse(_context.Request.ContentType),
                formOptions.MultipartBoundaryLengthLimit);

        var reader = new MultipartReader(multipartBoundary, _context.Request.Body);

        // Only the first section is read. A body with no sections is rejected as a bad request,
        // and any later sections are left unread.
        var section = await reader.ReadNextSectionAsync(cancellation) ??
                      throw new BadHttpRequestException("Некорректный запрос.");

        if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var contentDisposition))
        {
            throw new BadHttpRequestException("Некорректный запрос.");
        }

        // The first part must carry a file content disposition; a plain form field there is
        // rejected.
        if (!RequestHelper.HasFileContentDisposition(contentDisposition))
        {
            throw new BadHttpRequestException("Некорректный запрос.");
        }

        // The id is generated on the server, so the client cannot choose it. A part without a file
        // name is stored as "unknown". The section body is passed on as a stream, so the upload
        // reads directly from the request.
        var fileContentStream = new FileContentStream
        {
            Id = Guid.NewGuid(),
            Name = contentDisposition.FileName.Value ?? "unknown",
            Stream = section.Body
        };

        var requestorName = RequestHelper.GetRequestorName(_context);

        FileMetadata fileMetadata;

        // Example with interceptors [A, B]: A runs with a callback from Interceptor([B]). Calling
        // that callback runs B with a callback from Interceptor([]), which uploads through the
        // client. If an interceptor never calls its callback, its own result ends the chain.
        if (interceptors.Count > 0)
        {
            var interceptor = new Interceptor(interceptors.Skip(1).ToList(), requestorName, _context.Request, _onlineStorage);
            fileMetadata = await interceptors[0].UploadFile(
                fileContentStream,
                requestorName,
                interceptor.UploadFile,
                _context.Request,
                cancellation);
        }
        else
        {
            fileMetadata = await _onlineStorage.UploadFile(
                fileContentStream,
                requestorName,
                partition: null,
                applicationName: null,
                cancellation);
        }

        // Only the id is returned, as a FileId object, even though the full metadata is available.
        return new FileId
        {
            Id = fileMetadata.Id
        };
    }

    /// <summary>
    /// Holds the interceptors still to run plus the requestor, request and client shared by every
    /// step. Each UploadFile call peels off the first interceptor and wraps the rest in a new
    /// Interceptor.
    /// </summary>
    private class Interceptor
    {
        private readonly List<IUploadFileInterceptor> _interceptors;
        private readonly IOnlineStorageClient _onlineStorage;
        private readonly HttpRequest _request;
        private readonly string _requestor;

        public Interceptor(
            List<IUploadFileInterceptor> interceptors,
            string requestor,
            HttpRequest request,
            IOnlineStorageClient onlineStorage)
        {
            _interceptors = interceptors;
            _onlineStorage = onlineStorage;
            _request = request;
            _requestor = requestor;
        }

        public async Task<FileMetadata> UploadFile(FileContentStream file, CancellationToken cancellation)
        {
            // Skip(1).ToList() builds a new list, so each step works on its own copy and the
            // shared list is never changed.
            if (_interceptors.Count > 0)
            {
                var interceptor = new Interceptor(_interceptors.Skip(1).ToList(), _requestor, _request, _onlineStorage);
                return await _interceptors[0].UploadFile(
                    file,
                    _requestor,
                    interceptor.UploadFile,
                    _request,
                    cancellation);
            }

            // When no interceptors remain, the chain ends here with the same client call as the
            // handler makes when none are registered.
            return await _onlineStorage.UploadFile(
                file,
                _requestor,
                partition: null,
                applicationName: null,
                cancellation);
        }
    }
}
