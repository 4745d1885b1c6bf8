/*
 * Permanently removes a file by id within the requesting application, in whichever state it is
 * found: active, in the recycle bin, or only as an upload ticket. Handle checks those states in
 * that order and passes the found entity to a private method, each of which removes the store
 * record before touching disk. The physical file is deleted only when HasDuplicates finds no other
 * record with the same length and SHA-256, because records with equal content can share one path.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

internal class DeleteFilePermanentlyHandler : IRequestHandler<DeleteFilePermanentlyRequest, DeleteFilePermanentlyResponse>
{
    private readonly IOnlineStorageStore _store;
    private readonly ILogger<DeleteFilePermanentlyHandler> _logger;

    public DeleteFilePermanentlyHandler(IOnlineStorageStore store, ILogger<DeleteFilePermanentlyHandler> logger)
    {
        _store = store;
        _logger = logger;
    }

    public async Task<DeleteFilePermanentlyResponse> Handle(DeleteFilePermanentlyRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var activeFile = await _store.LoadActiveFile(
                new LoadActiveFileQuery()
                {
                    FileId = request.FileId,
                    ApplicationName = request.RequestedApplication
                },
                cancellationToken);
            if (activeFile == null)
            {
                var deletedFile = await _store.LoadDeletedFile(
                    new LoadDeletedFileQuery()
                    {
                        FileId = request.FileId,
                        ApplicationName = request.RequestedApplication
                    },
                    cancellationToken);
                // Neither record exists, so only an upload ticket can remain; every branch returns
                // the same empty response.
                if (deletedFile == null)
                {
                    await DeleteOrphanUploadTicket(request, cancellationToken);
                }
                else
                {
                    await PurgeDeletedFile(request, deletedFile, cancellationToken);
                }

                return new DeleteFilePermanentlyResponse();
            }

            await DeleteActiveFile(request, activeFile, cancellationToken);
            // Cache removal happens only on the active-file branch.
            Http.Handlers.StaticFileHandler.RemoveFromCache(request.FileId);
            return new DeleteFilePermanentlyResponse();
        }
        catch (Exception ex)
        {
            // Every exception, including OnlineStorageException and cancellation, is logged and
            // wrapped.
            _logger.LogError(ex, "Ошибка при попытке окончательного удаления файла.");
            throw new OnlineStorageException($"Возникла ошибка при попытке окончательного удаления файла '{request.FileId}'.", ex);
        }
    }

    private async Task DeleteActiveFile(DeleteFilePermanentlyRequest request, FileEntity activeFileInfo, CancellationToken cancellationToken)
    {
        // The check runs before the metadata delete, so this file's own record can still be among
        // the matches; HasDuplicates handles that in its single-match case.
        var hasDuplicates = await HasDuplicates(request.RequestedApplication, request.FileId, activeFileInfo.Length, activeFileInfo.SHA256, cancellationToken);
        await _store.DeleteActiveFileMetadata(
            new DeleteActiveFileMetadataQuery()
            {
                FileId = request.FileId,
                ApplicationName = request.RequestedApplication,
            },
            cancellationToken);
        // Disk removal follows the store delete, so a failing store call leaves the bytes in
        // place; the helper also removes the parent and grandparent folders if they end up empty.
        if (hasDuplicates == false)
        {
            Helper.DeleteFileWithDirectory(activeFileInfo.FilePath);
        }
    }

    private async Task PurgeDeletedFile(DeleteFilePermanentlyRequest request, DeletedFileEntity deletedFileInfo, CancellationToken cancellationToken)
    {
        var hasDuplicates = await HasDuplicates(request.RequestedApplication, request.FileId, deletedFileInfo.Length, deletedFileInfo.SHA256, cancellationToken);
        var result = await _store.PurgeDeletedFile(new PurgeDeletedFileQuery()
        {
            FileId = request.FileId,
            ApplicationName = request.RequestedApplication
        }, cancellationToken);
        // The path comes from the purge result; nothing is removed from disk when the store
        // reports no purge or returns a blank path.
        if (result.Purged && hasDuplicates == false && string.IsNullOrWhiteSpace(result.PhysicalFilePath) == false)
        {
            Helper.DeleteFileWithDirectory(result.PhysicalFilePath!);
        }
    }

    private async Task DeleteOrphanUploadTicket(DeleteFilePermanentlyRequest request, CancellationToken cancellationToken)
    {
        var ticket = await _store.DeleteUploadTicket(new DeleteUploadTicketQuery()
        {
            FileId = request.FileId,
            ApplicationName = request.RequestedApplication
        }, cancellationToken);
        if (ticket == null || string.IsNullOrWhiteSpace(ticket.FilePath))
        {
            return;
        }

        Helper.DeleteFileWithDirectory(ticket.FilePath);
    }

    private async Task<bool> HasDuplicates(string applicationName, Guid fileId, long fileLength, byte[] fileSHA256, CancellationToken cancellationToken)
    {
        // A null, empty or all-zero hash counts as unique without a lookup; AppendFile writes an
        // empty hash, which ends up here.
        if (fileSHA256 == null || fileSHA256.Length == 0 || fileSHA256.All(x => x == 0))
        {
            return false;
        }

        var linkedEntities = await _store.FindDuplicates(
            new FindDuplicatesQuery()
            {
                ApplicationName = applicationName,
                Length = fileLength,
                SHA256 = fileSHA256
            },
            cancellationToken);
        // Matches share application, length and hash; two or more, such as [this id, another id],
        // mean the content is shared.
        if (linkedEntities.Count > 1)
        {
            return true;
        }

        if (linkedEntities.Count == 0)
        {
            return false;
        }

        // A single match is either this file's own record, giving false so its bytes may be
        // deleted, or another record, giving true.
        return linkedEntities[0].Id != fileId;
    }
}
