/*
 * Reports the state of a file by id within the requesting application without changing anything.
 * The active record is checked first and the recycle bin second, so a file with both records is
 * reported as Active. The first match fills the state, its metadata, and whether its physical file
 * exists on disk; with no record the state is NotFound.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

internal class LoadFileInfoHandler : IRequestHandler<LoadFileInfoRequest, LoadFileInfoResponse>
{
    private readonly IOnlineStorageStore _store;
    private readonly ILogger<LoadFileInfoHandler> _logger;

    public LoadFileInfoHandler(IOnlineStorageStore store, ILogger<LoadFileInfoHandler> logger)
    {
        _store = store;
        _logger = logger;
    }

    public async Task<LoadFileInfoResponse> Handle(LoadFileInfoRequest request, CancellationToken cancellationToken)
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
            // A record whose file is missing on disk still reports Active, with PhysicalFileExists
            // false.
            if (activeFile != null)
            {
                return new LoadFileInfoResponse()
                {
                    FileInfo = new FileInfo()
                    {
                        FileId = request.FileId,
                        State = FileState.Active,
                        Metadata = activeFile.ToFileMetadata(),
                        PhysicalFileExists = File.Exists(activeFile.FilePath)
                    }
                };
            }

            var deletedFile = await _store.LoadDeletedFile(
                new LoadDeletedFileQuery()
                {
                    FileId = request.FileId,
                    ApplicationName = request.RequestedApplication
                },
                cancellationToken);
            // The recycled record fills DeletedMetadata and leaves Metadata unset.
            if (deletedFile != null)
            {
                return new LoadFileInfoResponse()
                {
                    FileInfo = new FileInfo()
                    {
                        FileId = request.FileId,
                        State = FileState.RecycleBin,
                        DeletedMetadata = deletedFile.ToDeletedFileMetadata(),
                        PhysicalFileExists = File.Exists(deletedFile.FilePath)
                    }
                };
            }

            // NotFound carries only the id: no metadata, and PhysicalFileExists left at its
            // default.
            return new LoadFileInfoResponse()
            {
                FileInfo = new FileInfo()
                {
                    FileId = request.FileId,
                    State = FileState.NotFound
                }
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and wrapped in
            // OnlineStorageException with the file id.
            _logger.LogError(ex, "Ошибка при попытке получить информацию о файле.");
            throw new OnlineStorageException($"Возникла ошибка при попытке получить информацию о файле '{request.FileId}'.", ex);
        }
    }
}
