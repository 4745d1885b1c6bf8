using System;

namespace OnlineStorage;

/// <summary>
/// Запрос <see cref="IOnlineStorage.CreateFileLink" />
/// </summary>
public class CreateFileLinkApiRequest
{
    /// <summary>
    /// Файл, на который будет сделана ссылка
    /// </summary>
    public required Guid LinkedFileId { get; init; }

    /// <summary>
    /// Идентификатор файла
    /// </summary>
    public required Guid FileId { get; init; }

    /// <summary>
    /// Название файла (для определения ContentType)
    /// </summary>
    public required string FileName { get; init; }

    /// <summary>
    /// Имя приложения
    /// </summary>
    public string? ApplicationName { get; init; }
}
