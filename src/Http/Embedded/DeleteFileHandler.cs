/*
 * Exposes a POST endpoint at routePrefix + "/delete". The endpoint reads a file id from the
 * request body and deletes that file through IOnlineStorageClient. Before the delete happens, the
 * request passes through every registered IDeleteFileInterceptor in order. Each interceptor
 * receives a continuation that runs the rest of the chain, and the last continuation calls the
 * client itself. The requestor name is read once per request and reused at every step.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using OnlineStorage.Http.Handlers;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Embedded;

internal class DeleteFileHandler
{
   public static void Map(IEndpointRouteBuilder app, string routePrefix, bool requireAuthorization)
   {
      // The handler binds the body to FileId, takes the remaining parameters from the context and
      // services, and materialises the interceptors so they can be indexed and skipped in order.
      var routeBuilder = app.MapPost(
         routePrefix + "/delete",
         async ([FromBody] FileId file, HttpContext context, IOnlineStorageClient onlineStorage,
            IEnumerable<IDeleteFileInterceptor> interceptors, CancellationToken cancellation) =>
         {
            await new DeleteFileHandler(context, onlineStorage)
               .Handle(file, interceptors.ToList(), cancellation);
         });

      // Authorization is attached only when the caller asks for it; otherwise the endpoint is
      // anonymous.
      if (requireAuthorization)
         routeBuilder.RequireAuthorization();
   }



   #region Private functions

   private readonly HttpContext _context;
   private readonly IOnlineStorageClient _onlineStorage;

   private DeleteFileHandler(HttpContext context, IOnlineStorageClient onlineStorage)
   {
      _context = context;
      _onlineStorage = onlineStorage;
   }

   private async Task Handle(FileId file, List<IDeleteFileInterceptor> interceptors, CancellationToken cancellation)
   {
      var requestorName = RequestHelper.GetRequestorName(_context);

      if (interceptors.Count > 0)
      {
         // With interceptors A, B, C, A is called with a continuation holding [B, C], B with one
         // holding [C], and C with one holding []. The last continuation performs the actual
         // delete, so an interceptor that never invokes its continuation stops the deletion.
         var interceptor = new Interceptor(interceptors.Skip(1).ToList(), requestorName, _context.Request, _onlineStorage);

         await interceptors[0].DeleteFile(
            file.Id, requestorName,
            interceptor.DeleteFile,
            _context.Request,
            cancellation);
      }
      else
      {
         // With no interceptors the file is deleted directly, passing null as the application
         // name.
         await _onlineStorage.DeleteFile(file.Id, requestorName, null, cancellation);
      }
   }

   /// <summary>
   /// Holds the interceptors not yet run plus the request data, so that its DeleteFile can serve as
   /// the continuation delegate.
   /// </summary>
   private class Interceptor
   {
      private readonly List<IDeleteFileInterceptor> _interceptors;
      private readonly IOnlineStorageClient _onlineStorage;
      private readonly HttpRequest _request;
      private readonly string _requestor;

      public Interceptor(List<IDeleteFileInterceptor> interceptors, string requestor, HttpRequest request, IOnlineStorageClient onlineStorage)
      {
         _interceptors = interceptors;
         _onlineStorage = onlineStorage;
         _request = request;
         _requestor = requestor;
      }

      public async Task DeleteFile(Guid fileId, CancellationToken cancellation)
      {
         if (_interceptors.Count > 0)
         {
            var interceptor = new Interceptor(_interceptors.Skip(1).ToList(), _requestor, _request, _onlineStorage);
            await _interceptors[0].DeleteFile(fileId, _requestor, interceptor.DeleteFile, _request, cancellation);
         }
         else
         {
            await _onlineStorage.DeleteFile(fileId, _requestor, null, cancellation);
         }
      }
   }

   #endregion
}
