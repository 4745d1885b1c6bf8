/*
 * Named partition that maps to an absolute or root-relative storage folder.
 */
namespace OnlineStorage;

public class PartitionConfiguration
{
    public string? Name { get; set; }
    public string? Path { get; set; }
}
