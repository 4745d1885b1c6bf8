using System;

namespace OnlineStorage;

/// <summary>
/// Запрос <see cref="IOnlineStorage.StartUploadFile"/>
/// </summary>
public class StartUploadFileApiRequest
{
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

    /// <summary>
    /// Разрешается ли дозапись в ранее созданный файл
    /// </summary>
    public bool AllowAppend { get; init; } = false;
}
