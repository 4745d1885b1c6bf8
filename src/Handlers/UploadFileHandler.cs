using System.Security.Cryptography;
using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Обработчик запроса о загрузки файла
/// </summary>
internal class UploadFileHandler : IRequestHandler<UploadFileRequest, UploadFileResponse>
{
	private readonly IOnlineStorageStore _store;
	private readonly IPathService _pathService;
	private readonly ILogger<UploadFileHandler> _logger;

	/// <summary>
	/// Инициализация обработчика запроса о загрузки файла
	/// </summary>
	public UploadFileHandler(IOnlineStorageStore store, IPathService pathService, ILogger<UploadFileHandler> logger)
	{
		_store = store;
		_pathService = pathService;
		_logger = logger;
	}

	/// <summary>
	/// Обработчик запроса о загрузки файла
	/// </summary>
	/// <param name="request">Запрос о загрузки файла</param>
	/// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
	public async Task<UploadFileResponse> Handle(UploadFileRequest request, CancellationToken cancellationToken)
	{
		if (request.FileStream == null)
		{
			// Checked before the try block so it reaches the caller as an argument error, not a
			// wrapped storage error.
			throw new ArgumentException("Передаваемый поток не может быть пустым", nameof(request));
		}

		try
		{
            UploadTicketEntity? uploadTicket;
            if (request.UploadTicket.HasValue)
            {
                uploadTicket = await _store.GetUploadTicket(new GetUploadTicketQuery()
                {
                    FileId = request.UploadTicket.Value
                }, cancellationToken);
                // An unknown ticket id is a caller error. It is rethrown below unwrapped.
                if (uploadTicket == null)
                {
                    throw new ArgumentException($"Ticket {request.UploadTicket.Value} не существует");
                }
            }
            else
            {
                // Without a ticket, a non-appending ticket is built from the request. This always
                // takes the create-and-deduplicate path.
                uploadTicket = BuildVirtualUploadTicket(request);
            }

            if (uploadTicket.AllowAppend)
            {
                return await AppendFile(request, uploadTicket, cancellationToken);
            }
            else
            {
                return await CreateFile(request, uploadTicket, cancellationToken);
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
        catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка при попытке сохранить файл.");
			throw new OnlineStorageException($"Возникла ошибка при попытке сохранения файла '{request.FileName}'.", ex);
		}
	}

    /// <summary>
    /// Класс для создания файла и загрузки его в хранилище
    /// </summary>
    /// <param name="request">Запрос на сохранение файла</param>
    /// <param name="ticket">Тикет</param>
    /// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
    private async Task<UploadFileResponse> CreateFile(UploadFileRequest request, UploadTicketEntity ticket, CancellationToken cancellationToken)
    {
        try
        {
            // строим путь к файлу и при необходимости создаем недостающие папки
            var fullPath = Helper.CreateFileDirectory(ticket.FilePath);

            // создаем файл и загружаем в него данные из запроса
            var source = request.FileStream;
            // Create truncates, so a longer file already at this path keeps no trailing bytes.
            // BuildVirtualUploadTicket rejects an existing path only for ticketless uploads.
            using (var target = File.Create(fullPath))
            {
                using (var hashAlgorithm = SHA256.Create())
                using (var cryptoStream = new CryptoStream(target, hashAlgorithm, CryptoStreamMode.Write))
                using (var bufferedTarget = new BufferedStream(cryptoStream, 64 * 1024))
                {
                    await source.CopyToAsync(bufferedTarget, cancellationToken);
                    // для корректного формирования хеша необходимо убедиться в том, что все данные были переданы в поток перед получением информации по f.HashAlgorithm.Hash
                    bufferedTarget.Close();
                    // Closing the crypto stream finalizes the hash. Reading Hash before this would
                    // give null.
                    cryptoStream.Close();

                    var entity = new FileEntity()
                    {
                        Id = ticket.FileId,
                        Name = ticket.FileName,
                        MimeType = ticket.MimeType,
                        ApplicationName = ticket.ApplicationName,
                        Creator = ticket.Creator,
                        CreationTime = ticket.CreationTime,
                        FilePath = ticket.FilePath,
                        Length = source.Length,
                        SHA256 = hashAlgorithm.Hash ?? Array.Empty<byte>()
                    };

                    var linkedEntities = await _store.FindDuplicates(
                        new FindDuplicatesQuery()
                        {
                            ApplicationName = entity.ApplicationName,
                            Length = entity.Length,
                            SHA256 = entity.SHA256
                        }, 
                        cancellationToken);
                    // The lookup runs before the insert, so this record cannot match itself, but a
                    // recycled record of the same id can. The first match's path becomes the shared
                    // physical location.
                    var linkedEntity = linkedEntities.FirstOrDefault();

                    await _store.InsertFile(entity, (linkedEntity ?? entity).FilePath, cancellationToken);

                    // A match at this very path already holds the bytes just written, which stay.
                    if (linkedEntity != null && linkedEntity.FilePath != entity.FilePath)
                    {
                        // If the shared copy's file is missing, the new upload replaces it at that
                        // path. Otherwise the new file is a redundant copy.
                        if (!Helper.CheckFileExists(linkedEntity.FilePath))
                        {
                            Helper.MoveFileToDirectory(entity.FilePath, linkedEntity.FilePath);
                        }
                        // Runs in both cases: after the move the source no longer exists and only
                        // empty folders are cleared.
                        Helper.DeleteFileWithDirectory(entity.FilePath);
                    }

                    return new UploadFileResponse()
                    {
                        FileMetadata = entity.ToFileMetadata()
                    };
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при попытке сохранить файл.");
            throw new OnlineStorageException($"Возникла ошибка при попытке сохранения файла '{request.FileName}'.", ex);
        }
    }

    /// <summary>
    /// Класс для добавления данных из определенного файла в хранилище
    /// </summary>
    /// <param name="request">Запрос на добавления данных из определенного файла в хранилище</param>
    /// <param name="ticket">Тикет</param>
    /// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
    private async Task<UploadFileResponse> AppendFile(UploadFileRequest request, UploadTicketEntity ticket, CancellationToken cancellationToken)
    {
        // Checked before the directory and file are created below, which would make it always
        // true.
        var exists = File.Exists(ticket.FilePath);
        try
        {
            // строим путь к файлу и при необходимости создаем недостающие папки
            var fullPath = Helper.CreateFileDirectory(ticket.FilePath);

            // открываем файл и добавляем в конец загружаемые данные
            var source = request.FileStream;
            using (var target = new FileStream(fullPath, new FileStreamOptions()
            {
                Mode = FileMode.OpenOrCreate,
                Access = FileAccess.Write,
                Share = FileShare.Read,
            }))
            {
                // Writing starts at the end, so each call adds a chunk after the previous data.
                target.Seek(0, SeekOrigin.End);

                using (var bufferedTarget = new BufferedStream(target, 64 * 1024))
                {
                    await source.CopyToAsync(bufferedTarget, cancellationToken);
                    // Flushing before reading target.Length makes the length include this chunk.
                    await bufferedTarget.FlushAsync(cancellationToken);

                    var entity = new FileEntity()
                    {
                        Id = ticket.FileId,
                        Name = ticket.FileName,
                        MimeType = ticket.MimeType,
                        ApplicationName = ticket.ApplicationName,
                        Creator = ticket.Creator,
                        CreationTime = ticket.CreationTime,
                        FilePath = ticket.FilePath,
                        Length = target.Length,
                        SHA256 = Array.Empty<byte>()
                    };

                    if (exists == false)
                    {
                        await _store.InsertFile(entity, entity.FilePath, cancellationToken);
                    }
                    else
                    {
                        await _store.UpdateFile(entity, cancellationToken);
                    }

                    return new UploadFileResponse()
                    {
                        FileMetadata = entity.ToFileMetadata()
                    };
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при попытке сохранить файл.");
            throw new OnlineStorageException($"Возникла ошибка при попытке сохранения файла '{request.FileName}'.", ex);
        }
    }

    /// <summary>
    /// Создание виртуального тикета для загрузки файла
    /// </summary>
    /// <param name="request">Запрос на получение информации о загруженном файле</param>
    private UploadTicketEntity BuildVirtualUploadTicket(UploadFileRequest request)
    {
        var filePath = _pathService.BuildFilePath(request.FileId, request.FileName, request.Partition, request.ApplicationName);
        // A ticketless upload refuses to overwrite an existing physical file for the same id and
        // path.
        if (File.Exists(filePath))
        {
            throw new OnlineStorageException($"Файл с идентификатором уже существует {request.FileId}");
        }

        return new UploadTicketEntity()
        {
            FileId = request.FileId,
			FileName = request.FileName,
			FilePath = filePath,
            MimeType = request.MimeType,
            AllowAppend = false,
            ApplicationName = request.ApplicationName,
            Creator = request.RequestorName,
            CreationTime = request.RequestTime
        };
    }
}
