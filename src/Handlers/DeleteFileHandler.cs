/*
 * Deletes a file in one of two ways. By default it soft-deletes through the store. When
 * configuration sets DisableSoftFilesDelete, it removes the active metadata and possibly the file
 * on disk. Before a hard delete it looks for other records in the application with the same length
 * and SHA256, and keeps the physical file if one shares the content. In both modes the file id is
 * then evicted from the static file handler's cache. Every exception, including an
 * OnlineStorageException, is logged and wrapped again.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

internal class DeleteFileHandler : IRequestHandler<DeleteFileRequest, DeleteFileResponse>
{
    private readonly IOnlineStorageStore _store;
    private readonly IOptions<OnlineStorageConfiguration> _configuration;
    private readonly ILogger<DeleteFileHandler> _logger;

    public DeleteFileHandler(IOnlineStorageStore store, IOptions<OnlineStorageConfiguration> configuration, ILogger<DeleteFileHandler> logger)
    {
        _store = store;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<DeleteFileResponse> Handle(DeleteFileRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A null options Value counts as false, so soft deletion is the default.
            if (_configuration.Value?.DisableSoftFilesDelete ?? false)
            {
                await DeleteActiveFile(request, cancellationToken);
                // The cache is cleared only after deletion succeeds; if deletion throws, the
                // eviction is skipped.
                Http.Handlers.StaticFileHandler.RemoveFromCache(request.FileId);
                return new DeleteFileResponse();
            }

            await SoftDeleteFile(request, cancellationToken);
            Http.Handlers.StaticFileHandler.RemoveFromCache(request.FileId);
            return new DeleteFileResponse();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка при попытке удаления файла.");
            throw new OnlineStorageException(
                $"Возникла ошибка при попытке удаления файла '{request.FileId}'.",
                exception);
        }
    }

    private async Task DeleteActiveFile(
        DeleteFileRequest request,
        CancellationToken cancellationToken)
    {
        var activeFileInfo = await _store.LoadActiveFile(
            new LoadActiveFileQuery
            {
                FileId = request.FileId,
                ApplicationName = request.RequestedApplication
            },
            cancellationToken);

        // An id with no active record returns quietly, and the caller still evicts the id from the
        // cache.
        if (activeFileInfo == null)
        {
            return;
        }

        // Duplicates are counted while this file's own record still exists, so the search can find
        // it; HasDuplicates allows for that by comparing ids.
        var hasDuplicates = await HasDuplicates(
            request.RequestedApplication,
            request.FileId,
            activeFileInfo.Length,
            activeFileInfo.SHA256,
            cancellationToken);

        await _store.DeleteActiveFileMetadata(
            new DeleteActiveFileMetadataQuery
            {
                FileId = request.FileId,
                ApplicationName = request.RequestedApplication
            },
            cancellationToken);

        // The file on disk is removed through Helper.DeleteFileWithDirectory only when no other
        // record shares its length and hash.
        if (!hasDuplicates)
        {
            Helper.DeleteFileWithDirectory(activeFileInfo.FilePath);
        }
    }

    private async Task SoftDeleteFile(
        DeleteFileRequest request,
        CancellationToken cancellationToken)
    {
        var fileInfo = await _store.LoadFile(
            new LoadFileQuery
            {
                FileId = request.FileId,
                RequestedApplication = request.RequestedApplication,
                RequestorName = request.RequestorName,
                RequestTime = request.RequestTime
            },
            cancellationToken);

        // An id with no active record is skipped.
        if (fileInfo == null)
        {
            return;
        }

        // The soft deletion itself is handed to the store, with a query that carries the same four
        // request fields.
        await _store.DeleteFile(ConvertToQuery(request), cancellationToken);
    }

    private async Task<bool> HasDuplicates(
        string applicationName,
        Guid fileId,
        long fileLength,
        byte[] fileSHA256,
        CancellationToken cancellationToken)
    {
        // A null, empty or all-zero hash cannot identify content, so it reports no duplicates and
        // the hard delete then removes the file on disk.
        if (fileSHA256 == null
            || fileSHA256.Length == 0
            || fileSHA256.All(x => x == 0))
        {
            return false;
        }

        var duplicates = await _store.FindDuplicates(
            new FindDuplicatesQuery
            {
                ApplicationName = applicationName,
                Length = fileLength,
                SHA256 = fileSHA256
            },
            cancellationToken);

        // Two or more matches must include at least one record besides this one, so the content is
        // shared.
        if (duplicates.Count > 1)
        {
            return true;
        }

        if (duplicates.Count == 0)
        {
            return false;
        }

        // With one match, it is a duplicate only if the match is a different record. If the single
        // match is the file being deleted, for example, the result is false and the file is
        // removed.
        return duplicates[0].Id != fileId;
    }

    private static DeleteFileQuery ConvertToQuery(DeleteFileRequest request)
    {
        return new DeleteFileQuery
        {
            FileId = request.FileId,
            RequestedApplication = request.RequestedApplication,
            RequestorName = request.RequestorName,
            RequestTime = request.RequestTime
        };
    }
}
