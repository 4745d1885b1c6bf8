namespace OnlineStorage.Store;

/// <summary>
/// Outcome of a purge; a false Purged still requires the caller to remove the physical file.
/// </summary>
internal class PurgeDeletedFileResult
{
    /// <summary>
    /// True if metadata for the file was removed in the current call
    /// to <see cref="IFilesStore.PurgeDeletedFileAsync(PurgeDeletedFileQuery)"/>,
    /// otherwise false.
    /// <para/>
    /// When metadata for the file is not found in the data store, it does not
    /// necessarily mean the file has been purged. Perhaps another thread or
    /// server process has already purged it without the physical file being
    /// removed. So the caller must check the physical file existence and
    /// apply removal regardless of whether metadata was found or not.
    /// </summary>
    public bool Purged { get; init; }

    /// <summary>
    /// Path to the physical file (on the Online Storage server) when metadata
    /// is found and purged.
    ///
    /// The caller must check for path existance and remove the file if exists,
    /// with no regard to whether metadata for the file was found or not. See
    /// the note regarding the <see cref="Purged"/> property.
    /// </summary>
    public string PhysicalFilePath { get; init; }
}
