/*
 * Purges one recycle-bin file of the requesting application and reports whether the store purged
 * it. It loads the deleted record to learn its length and hash, checks for other records with the
 * same content, and asks the store to purge. It deletes the physical file only when the purge
 * succeeded, a path came back and no duplicate exists. The duplicate rule is the same as in
 * DeleteFilePermanentlyHandler.HasDuplicates.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Обработчик запроса очистки удаленного файла
/// </summary>
internal class PurgeDeletedFileHandler : IRequestHandler<PurgeDeletedFileRequest, PurgeDeletedFileResponse>
{
	private readonly IOnlineStorageStore _store;
	private readonly ILogger<PurgeDeletedFileHandler> _logger;

	/// <summary>
	/// Инициализация обработчика запроса очистки удаленного файла
	/// </summary>
	public PurgeDeletedFileHandler(IOnlineStorageStore store, ILogger<PurgeDeletedFileHandler> logger)
	{
		_store = store;
		_logger = logger;
	}

	/// <summary>
	/// Обработчик запроса очистки удаленного файла
	/// </summary>
	/// <param name="request">Запрос очистки удаленного файла</param>
	/// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
	public async Task<PurgeDeletedFileResponse> Handle(PurgeDeletedFileRequest request, CancellationToken cancellationToken)
	{
		try
		{
			var deletedFile = await _store.LoadDeletedFile(new LoadDeletedFileQuery()
			{
				FileId = request.FileId,
				ApplicationName = request.RequestedApplication
			}, cancellationToken);
			// With no recycled record, Purged is false and neither the store purge nor the disk is
			// touched.
			if (deletedFile == null)
			{
				return new PurgeDeletedFileResponse()
				{
					Purged = false
				};
			}

			// The check runs before the purge, so the record being purged can still appear among
			// the matches.
			var hasDuplicates = await HasDuplicates(request.RequestedApplication, request.FileId, deletedFile.Length, deletedFile.SHA256, cancellationToken);
			var result = await _store.PurgeDeletedFile(new PurgeDeletedFileQuery()
			{
				FileId = request.FileId,
				ApplicationName = request.RequestedApplication
			}, cancellationToken);
			// Disk removal follows the store purge, so a failing purge leaves the bytes in place.
			if (result.Purged && string.IsNullOrWhiteSpace(result.PhysicalFilePath) == false && hasDuplicates == false)
			{
				Helper.DeleteFileWithDirectory(result.PhysicalFilePath!);
			}

			return new PurgeDeletedFileResponse()
			{
				Purged = result.Purged
			};
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка при попытке очистить удаленный файл.");
			throw new OnlineStorageException($"Возникла ошибка при попытке очистить удаленный файл '{request.FileId}'.", exception);
		}
	}

    private async Task<bool> HasDuplicates(string applicationName, Guid fileId, long fileLength, byte[] fileSHA256, CancellationToken cancellationToken)
    {
        // A null, empty or all-zero hash skips the lookup and is treated as unique.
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
        if (linkedEntities.Count > 1)
        {
            return true;
        }

        // Zero matches means unique; a single match counts only if it belongs to another id, so a
        // sole match of this id lets the bytes be deleted.
        if (linkedEntities.Count == 0)
        {
            return false;
        }

        return linkedEntities[0].Id != fileId;
    }
}
