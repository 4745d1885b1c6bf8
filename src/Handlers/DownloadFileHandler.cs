using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Обработчик запроса получения информации о загруженном файле
/// </summary>
internal class DownloadFileHandler : IRequestHandler<DownloadFileRequest, DownloadFileResponse>
{
	private readonly IOnlineStorageStore _store;
	private readonly ILogger<DownloadFileHandler> _logger;

	/// <summary>
	/// Инициализация обработчика запроса получения информации о загруженном файле
	/// </summary>
	public DownloadFileHandler(IOnlineStorageStore store, ILogger<DownloadFileHandler> logger)
	{
		_store = store;
		_logger = logger;
	}

	/// <summary>
	/// Обработчик запроса получения информации о загруженном файле
	/// </summary>
	/// <param name="request">Запрос на получения информации о загруженном файле</param>
	/// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
	public async Task<DownloadFileResponse?> Handle(DownloadFileRequest request, CancellationToken cancellationToken)
	{
		try
		{
			var entity = await _store.LoadFile(ConvertToQuery(request), cancellationToken);

			if (!IsValidEntity(entity))
			{
				return null;
			}

			return new DownloadFileResponse()
			{
				PhysicalFilePath = entity.FilePath,
				FileMetadata = entity.ToFileMetadata()
			};
		}
		catch (OnlineStorageException)
		{
			throw;
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка при попытке получить информацию о файле.");
			throw new OnlineStorageException($"Возникла ошибка при попытке получить информацию о файле '{request.FileId}'.", exception);
		}
	}

	/// <summary>
	/// Проверка сущности
	/// </summary>
	/// <param name="entity">Сущность</param>
	private static bool IsValidEntity(FileEntity entity)
	{
		// A null FilePath passes the empty-string check, and File.Exists then returns false for
		// it, so the entity is rejected.
		return entity != null 
            && entity.FilePath != string.Empty 
            && File.Exists(entity.FilePath);
	}

	/// <summary>
	/// Конвертор запроса получения информации о загруженном файле в запрос для хранилища
	/// </summary>
	/// <param name="request">Запрос на получение информации о загруженном файле</param>
	private static LoadFileQuery ConvertToQuery(DownloadFileRequest request) => new()
	{
		FileId = request.FileId,
		RequestedApplication = request.RequestedApplication,
		RequestorName = request.RequestorName,
		RequestTime = request.RequestTime,
	};
}
