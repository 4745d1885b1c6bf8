/*
 * Records an upload ticket for a file that will be uploaded later. The handler builds the target
 * path from the file id, name, partition and application, and rejects the request if a file
 * already exists there unless appending is allowed. It then stores a ticket entity that holds the
 * path, and returns the requested file id as the ticket. Store failures are logged and wrapped by
 * the inner catch. The outer catch passes OnlineStorageException and argument exceptions through
 * and wraps anything else, such as a failure in path building.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

internal class CreateUploadTicketHandler :
    IRequestHandler<CreateUploadTicketRequest, CreateUploadTicketResponse>
{
    private readonly IPathService _pathService;
    private readonly IOnlineStorageStore _store;
    private readonly ILogger<UploadFileHandler> _logger;

    public CreateUploadTicketHandler(
        IOnlineStorageStore store,
        IPathService pathService,
        ILogger<UploadFileHandler> logger)
    {
        _store = store;
        _pathService = pathService;
        _logger = logger;
    }

    public async Task<CreateUploadTicketResponse> Handle(CreateUploadTicketRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // BuildFilePath sits outside the inner try, so its exceptions are handled by the outer
            // catches.
            var filePath = _pathService.BuildFilePath(request.FileId, request.FileName, request.Partition, request.ApplicationName);

            // With AllowAppend set, an existing file at the path is accepted, and the ticket
            // records that appending is allowed.
            if(!request.AllowAppend && File.Exists(filePath))
            {
                throw new OnlineStorageException($"Файл с идентификатором уже существует {request.FileId}");
            }

            try
            {
                var entity = new UploadTicketEntity
                {
                    FileId = request.FileId,
                    FileName = request.FileName,
                    MimeType = request.MimeType,
                    AllowAppend = request.AllowAppend,
                    ApplicationName = request.ApplicationName,
                    Creator = request.RequestorName,
                    FilePath = filePath
                };

                await _store.InsertUploadTicket(entity, cancellationToken);

                // No separate ticket id is generated; the ticket value is the caller's FileId.
                return new CreateUploadTicketResponse
                {
                    UploadTicket = request.FileId
                };
            }
            catch (Exception exception)
            {
                // Any store error is wrapped here into OnlineStorageException. The outer catch
                // then rethrows that exception unchanged, so it is logged only once.
                _logger.LogError(exception, "Ошибка при попытке создания upload ticket.");
                throw new OnlineStorageException(
                    $"Возникла ошибка при попытке создания upload ticket для файла '{request.FileName}'.",
                    exception);
            }
        }
        catch (OnlineStorageException)
        {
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
            _logger.LogError(exception, "Ошибка при попытке сохранить файл.");
            throw new OnlineStorageException(
                $"Возникла ошибка при попытке сохранения файла '{request.FileName}'.",
                exception);
        }
    }
}
