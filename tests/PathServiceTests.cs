/*
 * Tests PathService.BuildFilePath directly, with a configuration rooted at /data, default
 * application Default, and two partitions: one relative, one absolute. The fixed id's first four
 * hex characters give the two folder levels ab/12 seen in every expected path.
 */
using Microsoft.Extensions.Options;

namespace OnlineStorage.Tests;

/// <summary>
/// Where a file's bytes go: partition or application folder, two hex levels, the id with the kept extension.
/// </summary>
public class PathServiceTests
{
    private static readonly Guid Id = Guid.Parse("ab12cd34-0000-0000-0000-000000000001");

    /// <summary>
    /// Builds a fresh service on each call; the root can be swapped to test the length limit.
    /// </summary>
    private static PathService Service(string root = "/data") => new(Options.Create(new OnlineStorageConfiguration
    {
        FilesStoragePath = root,
        ApplicationName = "Default",
        Partitions = [new() { Name = "Media", Path = "media" }, new() { Name = "Archive", Path = "/archive" }]
    }));

    [Fact]
    public void The_application_folder_two_hex_levels_and_the_kept_extension_make_the_path()
    {
        // The extension of the given name is kept on the id, and a name without one, like README,
        // gives the bare id. A null application falls back to the configured Default.
        Assert.Equal($"/data/App/ab/12/{Id}.png", Service().BuildFilePath(Id, "photo.png", null, "App"));
        Assert.Equal($"/data/Default/ab/12/{Id}", Service().BuildFilePath(Id, "README", null, null));
    }

    [Fact]
    public void A_partition_wins_over_the_application_and_nests_only_when_relative()
    {
        // A named partition replaces the application folder and is matched without regard to case.
        // The relative media path nests under /data, while /archive stands on its own.
        Assert.Equal($"/data/media/ab/12/{Id}.mp4", Service().BuildFilePath(Id, "v.mp4", "MEDIA", "App"));
        Assert.Equal($"/archive/ab/12/{Id}.zip", Service().BuildFilePath(Id, "a.zip", "Archive", "App"));
    }

    [Fact]
    public void An_unknown_partition_a_blank_or_invalid_application_and_a_long_path_are_refused()
    {
        Assert.Throws<ArgumentException>(() => Service().BuildFilePath(Id, "a.txt", "Unknown", "App"));
        Assert.Throws<ArgumentException>(() => Service().BuildFilePath(Id, "a.txt", null, "  "));
        Assert.Throws<ArgumentException>(() => Service().BuildFilePath(Id, "a.txt", null, "a/b"));
        Assert.Throws<ArgumentException>(() => Service().BuildFilePath(Id, "a.txt", null, ".."));
        // Argument errors cover an unknown partition and blank, slashed or ".." application names.
        // A root of 221 characters instead raises OnlineStorageException, since the whole path
        // gets too long.
        Assert.Throws<OnlineStorageException>(() => Service("/" + new string('d', 220)).BuildFilePath(Id, "a.txt", null, "App"));
    }
}
