/*
 * Creates a new file record that points at the stored content of an existing file. The handler
 * loads the linked file, works out a path for the new id and refuses if a file already exists
 * there. It then inserts an entity that copies the linked file's MIME type, length and SHA256, and
 * hands the linked file's path to the store with it. OnlineStorageException and argument
 * exceptions pass through unchanged; any other failure is logged and wrapped.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

internal class CreateFileLinkRequestHandler :
    IRequestHandler<CreateFileLinkRequest, CreateFileLinkResponse>
{
    private readonly IOnlineStorageStore _store;
    private readonly IPathService _pathService;
    private readonly ILogger<UploadFileHandler> _logger;

    public CreateFileLinkRequestHandler(
        IOnlineStorageStore store,
        IPathService pathService,
        ILogger<UploadFileHandler> logger)
    {
        _store = store;
        _pathService = pathService;
        _logger = logger;
    }

    public async Task<CreateFileLinkResponse> Handle(CreateFileLinkRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The lookup runs with the requestor and request time from the request. A null result
            // throws a plain Exception, which reaches the last catch and is logged and wrapped
            // like any other unexpected error.
            var linkedEntity = await _store.LoadFile(
                new LoadFileQuery
                {
                    FileId = request.LinkedFileId,
                    RequestedApplication = request.ApplicationName,
                    RequestorName = request.RequestorName,
                    RequestTime = request.RequestTime
                },
                cancellationToken)
                ?? throw new Exception($"Линкуемый файл c идентификатором '{request.LinkedFileId}' не найден");

            // When FileName is null the linked file's name is reused, so both the new path and the
            // new record carry it.
            var fileName = request.FileName ?? linkedEntity.Name;

            var filePath = _pathService.BuildFilePath(
                request.FileId,
                fileName,
                request.Partition,
                request.ApplicationName);

            // The check looks at the disk, not the store; the path depends on FileId, fileName,
            // Partition and ApplicationName, so the same id under another name or partition gives
            // a different path.
            if (File.Exists(filePath))
            {
                throw new OnlineStorageException($"Файл с идентификатором уже существует {request.FileId}");
            }

            var entity = new FileEntity
            {
                Id = request.FileId,
                Name = fileName,
                MimeType = linkedEntity.MimeType,
                Length = linkedEntity.Length,
                SHA256 = linkedEntity.SHA256,
                ApplicationName = request.ApplicationName,
                Creator = request.RequestorName,
                CreationTime = request.RequestTime,
                FilePath = filePath
            };

            // The linked file's path goes in as a second argument; the new entity's own FilePath
            // is the freshly built one.
            await _store.InsertFile(entity, linkedEntity.FilePath, cancellationToken);

            return new CreateFileLinkResponse
            {
                FileMetadata = entity.ToFileMetadata()
            };
        }
        catch (OnlineStorageException)
        {
            // These rethrows keep the original type and stack trace. The catch order matters:
            // ArgumentNullException derives from ArgumentException, and both derive from
            // Exception, so the general catch must come last.
            throw;
        }
        catch (ArgumentNullException)
        {
            throw;
        }
        catch (ArgumentException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Only exceptions outside the three types above reach here, including the "not found"
            // Exception thrown by the load.
            _logger.LogError(exception, "Ошибка при попытке создать линк на файл.");
            throw new OnlineStorageException(
                $"Возникла ошибка при попытке создания линка на файл '{request.FileName}'.",
                exception);
        }
    }
}
