/*
 * Carries file metadata for a listing, defaulting to an empty list.
 */
using System;
using System.Collections.Generic;

namespace OnlineStorage.Requests
{
    public class GetFilesResponse
    {
        public IReadOnlyList<FileMetadata> Files { get; init; } = Array.Empty<FileMetadata>();
    }
}
