using System;

namespace OnlineStorage;

/// <summary>
/// Конфигурация OnlineStorage 
/// </summary>
public class OnlineStorageConfiguration
{
    /// <summary>
    /// DataProvider used to connect to database
    /// </summary>
    public DataProviderName DataProvider { get; set; }

    /// <summary>
    /// Строка соединения с SQL-сервером
    /// </summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Директория для хранения файлов (абсолютный путь)
    /// </summary>
    public string? FilesStoragePath { get; set; }

    /// <summary>
    /// Partitions
    /// </summary>
    public PartitionConfiguration[]? Partitions { get; set; }

    /// <summary>
    /// Имя приложения (может отсутствовать)
    /// </summary>
    public string? ApplicationName { get; set; }

    /// <summary>
    /// Разрешить анонимные обращения к хранилищу (по умолчанию запрещены)
    /// </summary>
    public bool AllowAnonymous { get; set; }

    /// <summary>
    /// Запретить "мягкое удаление" файлов (удалить из хранилища без возможности восстановления (по умолчанию запрещено).
    /// </summary>
    public bool DisableSoftFilesDelete { get; set; }

    /// <summary>
    /// Максимальный размер загружаемого файла в Мб (по умолчанию 30Мб)
    /// </summary>
    public long MaxFileSizeInMb { get; set; } = 30;

    /// <summary>
    /// Устаревший параметр, сейчас размер файла определяется в мегабайтах свойством <see cref="MaxFileSizeInMb"/>
    /// </summary>
    [Obsolete("Use MaxFileSizeInMb instead")]
    public long MaxFileSizeLimit {
        // Legacy alias that reads and writes the same value as MaxFileSizeInMb.
        get => this.MaxFileSizeInMb;
        // A zero or negative value resets the limit to the default of 30 MB instead of being
        // stored.
        set => this.MaxFileSizeInMb = value <= 0 ? 30 : value;
    }

    /// <summary>
    /// Разрешает автоматическое обновление схемы базы данных OnlineStorage при запуске (по умолчанию обновление отключено)  
    /// </summary>
    public bool UpdateDatabaseSchemaOnStartup { get; set; }

    /// <summary>
    /// Тип аутентификации соединения
    /// </summary>
    public AuthenticationType Authentication { get; set; }
}
