/*
 * Each operation builds a request object and hands it to IOnlineStorage.SendRequest, which returns
 * a typed response. A null application name falls back to the value read from configuration.
 * Upload takes two requests in order: it creates an upload ticket, then sends the file stream
 * together with that ticket. Download opens a local file at the path the response reports, and
 * metadata lookup sends the same request type but returns only the metadata.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OnlineStorage.Requests;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.StaticFiles;

namespace OnlineStorage.Services
{
    internal class InternalOnlineStorageClient : IOnlineStorageClient
    {
        private readonly IOnlineStorage _onlineStorage;

        /// <summary>
        /// Default application name, used whenever a caller passes null; stays null if
        /// configuration supplies none.
        /// </summary>
        private string _applicationName;

        public InternalOnlineStorageClient(IOnlineStorage onlineStorage, IOptions<OnlineStorageConfigration> configuration)
        {
            _onlineStorage = onlineStorage;

            // The null-conditional lets construction succeed when the options Value is null.
            _applicationName = configuration.Value?.ApplicationName;
        }

        public async Task DeleteFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
        {
            DeleteFileRequest request = new()
            {
                FileId = fileId,

                RequestedApplication = applicationName ?? _applicationName,

                RequestorName = requestorName,

                RequestTime = GetCurrentTime()
            };

            // The response is ignored; failures surface only as exceptions from the awaited call.
            await _onlineStorage.SendRequest<DeleteFileResponse>(request, cancellationToken);
        }

        public async Task<FileContentWithMetadata> DownloadFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
        {
            DownloadFileRequest request = new()
            {
                FileId = fileId,
                RequestedApplication = applicationName ?? _applicationName,
                RequestorName = requestorName,
                RequestTime = GetCurrentTime()
            };

            DownloadFileResponse result = await _onlineStorage.SendRequest<DownloadFileResponse>(request, cancellationToken);

            // Id comes from the argument, other fields from the response metadata. The stream
            // opens the reported physical path read-only with shared read access, so other readers
            // can open the file at the same time. Opening throws if the path is missing, and the
            // caller owns the open stream and must dispose it.
            return new FileContentWithMetadata()
            {
                Id = fileId,
                Name = result.FileMetadata.Name,

                MimeType = result.FileMetadata.MimeType,
                Length = result.FileMetadata.Length,
                ApplicationName = result.FileMetadata.ApplicationName,

                Creator = result.FileMetadata.Creator,
                CreationTime = result.FileMetadata.CreationTime,

                SHA256 = result.FileMetadata.SHA256,

                Stream = new System.IO.FileStream(result.PhysicalFilePath, new System.IO.FileStreamOptions()
                {
                    Access = System.IO.FileAccess.Read,
                    Mode = System.IO.FileMode.Open,
                    Share = System.IO.FileShare.Read,
                })
            };
        }

        public async Task<FileMetadata> LoadFileMetadata(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
        {
            // Uses the download request type but returns only the metadata, so no file stream is
            // opened.
            DownloadFileRequest request = new()
            {
                FileId = fileId,
                RequestedApplication = applicationName ?? _applicationName,
                RequestorName = requestorName,
                RequestTime = GetCurrentTime()
            };

            DownloadFileResponse result = await _onlineStorage.SendRequest<DownloadFileResponse>(request, cancellationToken);

            return result.FileMetadata;
        }

        public async Task<FileMetadata> UploadFile(FileContentStream file, string requestorName, string applicationName = null, CancellationToken cancellationToken = default)
        {
            // A caller-supplied id is kept, otherwise a new one is generated; both requests below
            // use this same id.
            Guid fileId = file.Id ?? Guid.NewGuid();

            FileExtensionContentTypeProvider contentTypeProvider = new ();

            // The MIME type is taken from the file name's extension, e.g. "report.pdf" gives
            // "application/pdf".
            if (!contentTypeProvider.TryGetContentType(file.Name, out string mimeType))
            {
                // Unknown or missing extensions fall back to the generic binary type.
                mimeType = "application/octet-stream";
            }

            CreateUploadTicketRequest request = new ()
            {
                FileId = fileId,

                FileName = file.Name,
                ApplicationName = applicationName ?? _applicationName,
                MimeType = mimeType,

                RequestorName = requestorName
            };

            // This must finish first, because its UploadTicket goes into the upload request.
            var createTicketResult = await _onlineStorage.SendRequest<CreateUploadTicketResponse>(request, cancellationToken);

            UploadFileRequest uploadRequest = new ()
            {
                FileId = fileId,

                UploadTicket = createTicketResult.UploadTicket,

                FileStream = file.Stream
            };

            UploadFileResponse uploadResponse = await _onlineStorage.SendRequest<UploadFileResponse>(uploadRequest, cancellationToken);

            // The returned metadata comes from the upload response, not the ticket response.
            return uploadResponse.FileMetadata;
        }

        /// <summary>
        /// Local time, stamped on delete, download and metadata requests; upload requests carry no
        /// time.
        /// </summary>
        private DateTime GetCurrentTime() => DateTime.Now;
    }
}
