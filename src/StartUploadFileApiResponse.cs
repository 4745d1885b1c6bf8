using System;

namespace OnlineStorage;

/// <summary>
/// Ответ на запрос <see cref="IOnlineStorage.StartUploadFile"/>
/// </summary>
public class StartUploadFileApiResponse
{
    /// <summary>
    /// Тикет для загрузки файла
    /// </summary>
    public required Guid UploadTicket { get; set; }
}
