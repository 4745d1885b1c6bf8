/*
 * Implements the advanced operations of the embedded client by building request objects and
 * passing them straight to IOnlineStorage.SendRequest, without HTTP. The application name is taken
 * from the argument or, when that is null, from DefaultApplicationName. Each upload takes two
 * steps: a CreateUploadTicketRequest first, then an UploadFileRequest that carries the returned
 * ticket and the caller's stream. Downloads open the physical file path that the storage reports.
 */
using OnlineStorage.Requests;

namespace OnlineStorage.Http.Embedded
{
   /// <summary>
   /// Расширение основного класса OnlineStorageClient для поддержки чанков, загрузки части файла и т.п.
   /// </summary>
   partial class EmbeddedOnlineStorageClient
   {
      #region IOnlineStorageClientAdvanced

      /// <summary>
      /// Copies the metadata out of the response and opens a read-only FileStream on
      /// PhysicalFilePath; the caller owns the returned stream and must dispose it.
      /// FileShare.ReadWrite lets other handles read and write the file while this stream is open.
      /// </summary>
      public async Task<FileContentWithMetadata> DownloadFile(
         Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new DownloadFileRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };

         var response = await _onlineStorage.SendRequest<DownloadFileResponse>(request, cancellationToken);
         return new FileContentWithMetadata()
         {
            Id = fileId,
            Name = response.FileMetadata.Name,
            MimeType = response.FileMetadata.MimeType,
            Length = response.FileMetadata.Length,
            ApplicationName = response.FileMetadata.ApplicationName,
            Creator = response.FileMetadata.Creator,
            CreationTime = response.FileMetadata.CreationTime,
            SHA256 = response.FileMetadata.SHA256,
            Stream = new FileStream(response.PhysicalFilePath, new FileStreamOptions()
            {
               Access = FileAccess.Read,
               Mode = FileMode.Open,
               Share = FileShare.ReadWrite
            })
         };
      }

      /// <summary>
      /// Sends the same DownloadFileRequest as DownloadFile but opens no stream. The
      /// null-conditional returns null when SendRequest yields null.
      /// </summary>
      public async Task<FileMetadata> LoadFileMetadata(
         Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new DownloadFileRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };

         return (await _onlineStorage.SendRequest<DownloadFileResponse>(request, cancellationToken))?.FileMetadata;
      }

      /// <summary>
      /// Uses a separate LoadFileInfoRequest and returns the FileInfo carried in its response.
      /// </summary>
      public async Task<FileInfo> LoadFileInfo(
         Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var request = new LoadFileInfoRequest
         {
            FileId = fileId,
            RequestedApplication = applicationName ?? DefaultApplicationName,
            RequestorName = requestorName,
            RequestTime = GetCurrentTime()
         };

         var response = await _onlineStorage.SendRequest<LoadFileInfoResponse>(request, cancellationToken);
         return response.FileInfo;
      }


      public async Task<FileMetadata> UploadFile(
         FileContentStream file, string requestorName, string partition = null, string applicationName = null, CancellationToken cancellationToken = default)
      {
         // When the caller gives no id, a new Guid is generated. The same id goes into both the
         // ticket request and the upload request, so both refer to one file.
         var fileId = file.Id ?? Guid.NewGuid();
         // The MIME type is derived from the file name by the content type provider.
         var mimeType = _contentTypeProvider.GetContentTypeOrOctetStream(file.Name);

         // Получаем UploadTicket
         var ticketRequest = new CreateUploadTicketRequest
         {
            FileId = fileId,
            FileName = file.Name,
            Partition = partition,
            ApplicationName = applicationName ?? DefaultApplicationName,
            MimeType = mimeType,
            AllowAppend = false,
            RequestorName = requestorName
         };

         // The ticket must exist before the upload. File name, partition, MIME type and
         // application travel only in the ticket request; the upload request below carries just
         // the id, the ticket and the stream.
         var ticketResponse = await _onlineStorage.SendRequest<CreateUploadTicketResponse>(ticketRequest, cancellationToken);

         var request = new UploadFileRequest
         {
            FileId = fileId,
            UploadTicket = ticketResponse.UploadTicket,
            FileStream = file.Stream,
         };

         var response = await _onlineStorage.SendRequest<UploadFileResponse>(request, cancellationToken);
         return response.FileMetadata;
      }

      /// <summary>
      /// Identical to UploadFile except that the ticket is requested with AllowAppend = true.
      /// </summary>
      public async Task<FileMetadata> AppendFile(
         FileContentStream file, string requestorName, string partition = null, string applicationName = null, CancellationToken cancellationToken = default)
      {
         var fileId = file.Id ?? Guid.NewGuid();
         var mimeType = _contentTypeProvider.GetContentTypeOrOctetStream(file.Name);

         // Получаем UploadTicket
         var ticketRequest = new CreateUploadTicketRequest
         {
            FileId = fileId,
            FileName = file.Name,
            Partition = partition,
            ApplicationName = applicationName ?? DefaultApplicationName,
            MimeType = mimeType,
            AllowAppend = true,
            RequestorName = requestorName
         };

         var ticketResponse = await _onlineStorage.SendRequest<CreateUploadTicketResponse>(ticketRequest, cancellationToken);

         var request = new UploadFileRequest()
         {
            FileId = fileId,
            UploadTicket = ticketResponse.UploadTicket,
            FileStream = file.Stream
         };

         var response = await _onlineStorage.SendRequest<UploadFileResponse>(request, cancellationToken);
         return response.FileMetadata;
      }

      #endregion
   }
}
