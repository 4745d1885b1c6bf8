/*
 * Implements deletion, listing, restore and purge for the embedded client. Each method builds a
 * request holding the file id or a skip/take window, the application name (argument or
 * DefaultApplicationName), the requestor and the current local time, then awaits
 * IOnlineStorage.SendRequest. The two delete methods discard the response. The listing methods
 * return its Files collection, and restore and purge return a flag from the response.
 */
using Microsoft.Extensions.Options;
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Embedded
{
   /// <summary>
   /// Функционал удаленных файлов.
   /// </summary>
   partial class EmbeddedOnlineStorageClient
   {
      /// <summary>
      /// Sends a DeleteFileRequest; an exception from SendRequest still propagates, because only
      /// the response value is ignored.
      /// </summary>
      public async Task DeleteFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new DeleteFileRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };

         // Не смотрим на результат. Если файла уже нет, то и удалять его ненужно...
         await _onlineStorage.SendRequest<DeleteFileResponse>(request, cancellationToken);
      }


      /// <summary>
      /// Same flow as DeleteFile, but it sends a DeleteFilePermanentlyRequest instead.
      /// </summary>
      public async Task DeleteFilePermanently(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new DeleteFilePermanentlyRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };

         // Не смотрим на результат. Если файла уже нет, то и удалять его ненужно...
         await _onlineStorage.SendRequest<DeleteFilePermanentlyResponse>(request, cancellationToken);
      }

      /// <summary>
      /// Skip and take are passed through without checks; for example, skip 20 with take 10 asks
      /// for the third page of ten.
      /// </summary>
      public async Task<IReadOnlyList<FileMetadata>> GetFiles(
         int skip, int take, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new GetFilesRequest
         {
            Skip = skip,
            Take = take,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };
         
         var response =  await _onlineStorage.SendRequest<GetFilesResponse>(request, cancellationToken);
         return response.Files;
      }

      /// <summary>
      /// Same paging as GetFiles, but it sends a GetDeletedFilesRequest and returns
      /// DeletedFileMetadata entries.
      /// </summary>
      public async Task<IReadOnlyList<DeletedFileMetadata>> GetDeletedFiles(
         int skip, int take, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new GetDeletedFilesRequest
         {
            Skip = skip,
            Take = take,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };

         var response = await _onlineStorage.SendRequest<GetDeletedFilesResponse>(request, cancellationToken);
         return response.Files;
      }

      /// <summary>
      /// Returns the Restored flag from the storage response as is.
      /// </summary>
      public async Task<bool> RestoreDeletedFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new RestoreDeletedFileRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };
         
         var response = await _onlineStorage.SendRequest<RestoreDeletedFileResponse>(request, cancellationToken);
         return response.Restored;
      }

      /// <summary>
      /// Returns the Purged flag from the storage response as is.
      /// </summary>
      public async Task<bool> PurgeDeletedFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new PurgeDeletedFileRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };
         
         var response = await _onlineStorage.SendRequest<PurgeDeletedFileResponse>(request, cancellationToken);
         return response.Purged;
      }
   }
}
