/*
 * Declares asynchronous operations on stored files: upload from a content stream, metadata lookup,
 * download with content, and deletion. Each call takes the requesting name, an optional
 * application name and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineStorage
{
    public interface IOnlineStorageClient
    {
        /// <summary>
        /// Files other than the upload are addressed by their Guid, which the returned metadata
        /// supplies.
        /// </summary>
        Task<FileMetadata> UploadFile(FileContentStream file, string requestorName, string applicationName  = null, CancellationToken cancellationToken = default);

        Task<FileMetadata> LoadFileMetadata(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default);
            
        Task<FileContentWithMetadata> DownloadFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default);

        Task DeleteFile(Guid fileId, string requestorName, string applicationName = null, CancellationToken cancellationToken = default);
    }
}
