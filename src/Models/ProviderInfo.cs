/*
 * A provider name and the full path of its driver file.
 */
namespace EImza.Models;

public record ProviderInfo(string Name, string Path);
