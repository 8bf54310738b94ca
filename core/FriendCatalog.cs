/*
 * A friend list read from LINE, and the per-device cache that keeps the last one as a JSON file.
 */
using System.Text;
using System.Text.Json;

namespace OaPlatform.Core;

public sealed record FriendCatalogPage(IReadOnlyList<string> Names, string LineVersion, DateTimeOffset ReadAt);

/// Keeps catalog pages per device serial as files in one folder.
public sealed class FriendCatalogCache(string folder)
{
    public async Task SaveAsync(string serial, FriendCatalogPage page, CancellationToken token = default)
    {
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(PathOf(serial), JsonSerializer.Serialize(page), token);
    }

    public async Task<FriendCatalogPage?> LoadAsync(string serial, CancellationToken token = default)
        => File.Exists(PathOf(serial)) ? JsonSerializer.Deserialize<FriendCatalogPage>(await File.ReadAllTextAsync(PathOf(serial), token)) : null;

    // Serials such as 127.0.0.1:5555 hold characters Windows refuses in file names, so hex them.
    string PathOf(string serial) => Path.Combine(folder, Convert.ToHexString(Encoding.UTF8.GetBytes(serial)) + ".json");
}
