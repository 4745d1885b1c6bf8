using MediatR;
using Microsoft.Extensions.Logging;
using OnlineStorage.Requests;
using OnlineStorage.Store;

namespace OnlineStorage.Handlers;

/// <summary>
/// Обработчик запроса восстановления удаленного файла
/// </summary>
internal class RestoreDeletedFileHandler : IRequestHandler<RestoreDeletedFileRequest, RestoreDeletedFileResponse>
{
	private readonly IOnlineStorageStore _store;
	private readonly ILogger<RestoreDeletedFileHandler> _logger;

	/// <summary>
	/// Инициализация обработчика запроса восстановления удаленного файла
	/// </summary>
	public RestoreDeletedFileHandler(IOnlineStorageStore store, ILogger<RestoreDeletedFileHandler> logger)
	{
		_store = store;
		_logger = logger;
	}

	/// <summary>
	/// Обработчик запроса восстановления удаленного файла
	/// </summary>
	/// <param name="request">Запрос восстановления удаленного файла</param>
	/// <param name="cancellationToken">Токен отмены выполнения асинхронной операции</param>
	public async Task<RestoreDeletedFileResponse> Handle(RestoreDeletedFileRequest request, CancellationToken cancellationToken)
	{
		try
		{
			// Returns the store's result as-is. Any physical file is left untouched here.
			var result = await _store.RestoreDeletedFile(new RestoreDeletedFileQuery()
			{
				FileId = request.FileId,
				ApplicationName = request.RequestedApplication
			}, cancellationToken);
			return new RestoreDeletedFileResponse()
			{
				Restored = result
			};
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Ошибка при попытке восстановить удаленный файл.");
			throw new OnlineStorageException($"Возникла ошибка при попытке восстановить удаленный файл '{request.FileId}'.", exception);
		}
	}
}
