using OnlineStorage.Requests;

namespace OnlineStorage.Handlers;

/// <summary>
/// Вспомогательный класс обработчиков запросов к файловому хранилищу
/// </summary>
internal static class Helper
{
    /// <summary>
    /// Создание директории для файла
    /// </summary>
    /// <param name="filePath">Путь к файлу</param>
    public static string CreateFileDirectory(string filePath)
    {
        // строим путь к файлу и при необходимости создаем недостающие папки
        var directoryPath = Path.GetDirectoryName(filePath) ?? throw new ArgumentException("Не удалось построить путь до файла");

        if (!Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        return filePath;
    }

    /// <summary>
    /// Удаление файла, расположенного по определенному пути
    /// </summary>
    /// <param name="filePath">Абсолютный путь до файла</param>
    internal static void DeleteFileWithDirectory(string filePath)
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        var directory = Path.GetDirectoryName(filePath);
        DeleteDirectoryIfEmpty(directory);
        DeleteDirectoryIfEmpty(Path.GetDirectoryName(directory));
    }

    /// <summary>
    /// Удаление директории, в случае, если она пустая
    /// </summary>
    /// <param name="directory">Путь до директории</param>
    private static void DeleteDirectoryIfEmpty(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return;
        }

        var entries = Directory.EnumerateFileSystemEntries(directory);
        // Any remaining entry, file or folder, keeps the directory.
        if (!entries.Any())
        {
            Directory.Delete(directory);
        }
    }

    /// <summary>
    /// Проверка на наличие файла по определенному пути
    /// </summary>
    /// <param name="filePath">Путь до файла</param>
    /// <returns>Результат проверки</returns>
    internal static bool CheckFileExists(string filePath)
    {
        return File.Exists(filePath);
    }

    /// <summary>
    /// Перемещение файла в директорию
    /// </summary>
    /// <param name="sourcePath">Путь до файла</param>
    /// <param name="targetPath">Путь до директории</param>
    internal static void MoveFileToDirectory(string sourcePath, string targetPath)
    {
        if (File.Exists(sourcePath))
        {
            var directory = Path.GetDirectoryName(targetPath);

            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(directory!);
            }

            File.Move(sourcePath, targetPath);
        }
    }
}
