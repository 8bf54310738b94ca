namespace OaPlatform.Core;

public sealed record FriendCatalogPage(IReadOnlyList<string> Names, string LineVersion, DateTimeOffset ReadAt);

/// Keeps catalog pages per device serial as files in one folder.
public sealed class FriendCatalogCache(string folder)
{
    public Task SaveAsync(string serial, FriendCatalogPage page, CancellationToken token = default) => throw new NotImplementedException();

    public Task<FriendCatalogPage?> LoadAsync(string serial, CancellationToken token = default) => throw new NotImplementedException();
}
