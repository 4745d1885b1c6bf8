/*
 * Holds the path segments of the version 2 files API and builds absolute URLs from a host address.
 * Each builder first trims one trailing slash from the host, then joins it with api/v2/files and,
 * for most builders, an action segment. Builders that act on one file add an id query parameter,
 * and listings add skip and take.
 */
namespace OnlineStorage;

static class Routes
{
    public static class V2
    {
        /// <summary>
        /// Base segment shared by every builder, so changing it moves all v2 URLs at once.
        /// </summary>
        public const string FilesApi = "api/v2/files";
        public const string Upload = "upload";
        public const string StartUpload = "startUpload";
        public const string Download = "download";
        public const string View = "view";
        public const string Static = "static";
        public const string Metadata = "meta";
        public const string Delete = "delete";
        public const string DeletePermanently = "deletePermanently";
        public const string Info = "info";
        public const string Deleted = "deleted";
        public const string RestoreDeleted = "restoreDeleted";
        public const string PurgeDeleted = "purgeDeleted";
        public const string CreateLink = "createLink";

        /// <summary>
        /// Example: GuardHost turns "H/" into "H", so BuildUploadUrl("H/") yields
        /// "H/api/v2/files/upload".
        /// </summary>
        public static string BuildUploadUrl(string hostAddress) => $"{GuardHost(hostAddress)}/{FilesApi}/{Upload}";
        public static string BuildCreateLinkUrl(string hostAddress) => $"{GuardHost(hostAddress)}/{FilesApi}/{CreateLink}";
        public static string BuildStartUploadUrl(string hostAddress) => $"{GuardHost(hostAddress)}/{FilesApi}/{StartUpload}";
        /// <summary>
        /// The N format writes the Guid as 32 hexadecimal digits with no hyphens or braces, so the
        /// id parameter never contains dashes.
        /// </summary>
        public static string BuildDownloadUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{Download}?id={fileId:N}";
        public static string BuildViewUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{View}?id={fileId:N}";
        public static string BuildMetadataUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{Metadata}?id={fileId:N}";
        /// <summary>
        /// Carries no id in its query string, unlike BuildDeletePermanentlyUrl.
        /// </summary>
        public static string BuildDeleteUrl(string hostAddress) => $"{GuardHost(hostAddress)}/{FilesApi}/{Delete}";
        public static string BuildDeletePermanentlyUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{DeletePermanently}?id={fileId:N}";
        public static string BuildInfoUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{Info}?id={fileId:N}";
        /// <summary>
        /// The listing uses the base path itself, with no action segment: host "H" with skip 20 and
        /// take 10 gives "H/api/v2/files?skip=20&amp;take=10".
        /// </summary>
        public static string BuildFilesUrl(string hostAddress, int skip, int take) => $"{GuardHost(hostAddress)}/{FilesApi}?skip={skip}&take={take}";
        public static string BuildDeletedUrl(string hostAddress, int skip, int take) => $"{GuardHost(hostAddress)}/{FilesApi}/{Deleted}?skip={skip}&take={take}";
        public static string BuildRestoreDeletedUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{RestoreDeleted}?id={fileId:N}";
        public static string BuildPurgeDeletedUrl(string hostAddress, Guid fileId) => $"{GuardHost(hostAddress)}/{FilesApi}/{PurgeDeleted}?id={fileId:N}";

        /// <summary>
        /// Removes one trailing slash at most: "H/" becomes "H", but "H//" becomes "H/". An empty
        /// host stays empty, so every built URL then begins with "/api".
        /// </summary>
        static string GuardHost(string hostAddress) => hostAddress.EndsWith('/') ? hostAddress[..^1] : hostAddress;
    }
}
