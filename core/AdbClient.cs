namespace OaPlatform.Core;

/// One element of a uiautomator dump; X and Y are the centre of its bounds.
public sealed record UiNode(string Package, string Class, string Id, string Text, string Description, bool Enabled, int X, int Y);

/// A parsed uiautomator dump.
public sealed record ScreenSnapshot(IReadOnlyList<UiNode> Nodes, bool HasAccountWarning);

public sealed class AdbClient
{
    public const string AllGroupSymbols = "@._+-";

    public AdbClient(string? adbPath = null) => throw new NotImplementedException();

    public Task<IReadOnlyList<Device>> DevicesAsync(CancellationToken token = default) => throw new NotImplementedException();

    public Task<string> LineVersionAsync(string serial, CancellationToken token) => throw new NotImplementedException();

    public Task LaunchLineAsync(string serial, CancellationToken token) => throw new NotImplementedException();

    public Task<ScreenSnapshot> ScreenAsync(string serial, CancellationToken token) => throw new NotImplementedException();

    public Task TapAsync(string serial, int x, int y, CancellationToken token) => throw new NotImplementedException();

    public Task TypeAsync(string serial, string text, CancellationToken token) => throw new NotImplementedException();

    public Task SwipeAsync(string serial, int x1, int y1, int x2, int y2, CancellationToken token) => throw new NotImplementedException();

    public Task PushAsync(string serial, string localPath, string remotePath, CancellationToken token) => throw new NotImplementedException();

    public static void ValidateAsciiInput(string text) => throw new NotImplementedException();
}
