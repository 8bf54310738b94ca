/*
 * Talks to phones through the adb command line: lists devices, reads LINE's version and the screen
 * (uiautomator dump), opens LINE and sends taps, text, swipes and files. Failures come out as the
 * exceptions UserFacingText sorts: TimeoutException, IOException naming ADB, XmlException or
 * InvalidDataException for an unreadable dump.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OaPlatform.Core;

/// One element of a uiautomator dump; X and Y are the centre of its bounds.
public sealed record UiNode(string Package, string Class, string Id, string Text, string Description, bool Enabled, int X, int Y);

/// A parsed uiautomator dump.
public sealed record ScreenSnapshot(IReadOnlyList<UiNode> Nodes, bool HasAccountWarning);

public sealed class AdbClient
{
    public const string AllGroupSymbols = "@._+-";
    const string Line = "jp.naver.line.android";
    readonly string adbPath;

    public AdbClient(string? adbPath = null) => this.adbPath = string.IsNullOrWhiteSpace(adbPath) ? "adb" : adbPath;

    public async Task<IReadOnlyList<Device>> DevicesAsync(CancellationToken token = default)
    {
        var output = await RunAsync(token, 20, "devices", "-l");
        return output.Split('\n')
            .Where(line => !line.StartsWith("List of devices") && !line.StartsWith('*'))
            .Select(line => line.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length >= 2)
            .Select(parts => new Device(parts[0], parts[1],
                parts.FirstOrDefault(p => p.StartsWith("model:") && p.Length > 6)?[6..].Replace('_', ' ') ?? "Android"))
            .ToList();
    }

    public async Task<string> LineVersionAsync(string serial, CancellationToken token)
    {
        var match = Regex.Match(await RunAsync(token, 20, "-s", serial, "shell", "dumpsys", "package", Line), @"versionName=(\S+)");
        return match.Success ? match.Groups[1].Value : throw new InvalidOperationException("ไม่พบ LINE บนมือถือเครื่องนี้ กรุณาติดตั้ง LINE ก่อน");
    }

    public Task LaunchLineAsync(string serial, CancellationToken token)
        => RunAsync(token, 20, "-s", serial, "shell", "monkey", "-p", Line, "-c", "android.intent.category.LAUNCHER", "1");

    public async Task<ScreenSnapshot> ScreenAsync(string serial, CancellationToken token)
    {
        var output = await RunAsync(token, 60, "-s", serial, "exec-out", "uiautomator", "dump", "/dev/tty");
        int start = output.IndexOf("<hierarchy", StringComparison.Ordinal), end = output.LastIndexOf("</hierarchy>", StringComparison.Ordinal);
        if (start < 0 || end < start) throw new InvalidDataException("No UI hierarchy in the uiautomator dump.");
        var nodes = XDocument.Parse(output[start..(end + "</hierarchy>".Length)]).Descendants("node").Select(node =>
        {
            string Attr(string name) => (string?)node.Attribute(name) ?? "";
            var bounds = Regex.Match(Attr("bounds"), @"^\[(-?\d+),(-?\d+)\]\[(-?\d+),(-?\d+)\]$");
            if (!bounds.Success) throw new InvalidDataException("Unreadable node bounds in the uiautomator dump.");
            int At(int group) => int.Parse(bounds.Groups[group].Value);
            return new UiNode(Attr("package"), Attr("class"), Attr("resource-id"), Attr("text"), Attr("content-desc"),
                Attr("enabled") == "true", (At(1) + At(3)) / 2, (At(2) + At(4)) / 2);
        }).ToList();
        // Account warning rule: a LINE node whose text says "existing account" or "already registered"
        // (English LINE, any case), as on the screen warning that the number already has an account.
        return new ScreenSnapshot(nodes, nodes.Any(n => n.Package == Line
            && (n.Text.Contains("existing account", StringComparison.OrdinalIgnoreCase)
                || n.Text.Contains("already registered", StringComparison.OrdinalIgnoreCase))));
    }

    public Task TapAsync(string serial, int x, int y, CancellationToken token)
        => RunAsync(token, 20, "-s", serial, "shell", "input", "tap", $"{x}", $"{y}");

    public Task TypeAsync(string serial, string text, CancellationToken token)
    {
        ValidateAsciiInput(text);
        return RunAsync(token, 20, "-s", serial, "shell", "input", "text", text.Replace(" ", "%s"));
    }

    public Task SwipeAsync(string serial, int x1, int y1, int x2, int y2, CancellationToken token)
        => RunAsync(token, 20, "-s", serial, "shell", "input", "swipe", $"{x1}", $"{y1}", $"{x2}", $"{y2}", "300");

    /// Copies a file to the phone and has the media scanner list it, so the gallery picker shows it.
    public async Task PushAsync(string serial, string localPath, string remotePath, CancellationToken token)
    {
        await RunAsync(token, 60, "-s", serial, "push", localPath, remotePath);
        await RunAsync(token, 20, "-s", serial, "shell", "am", "broadcast", "-a", "android.intent.action.MEDIA_SCANNER_SCAN_FILE", "-d", "file://" + remotePath);
    }

    public static void ValidateAsciiInput(string text)
    {
        if (!text.All(c => char.IsAsciiLetterOrDigit(c) || c == ' ' || AllGroupSymbols.Contains(c)))
            throw new ArgumentException("พิมพ์ได้เฉพาะตัวอักษรอังกฤษ ตัวเลข ช่องว่าง และ " + AllGroupSymbols);
    }

    /// Runs adb once; the token kills it, the time limit gives TimeoutException, a failure IOException.
    async Task<string> RunAsync(CancellationToken token, int seconds, params string[] args)
    {
        var info = new ProcessStartInfo(adbPath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = new Process { StartInfo = info };
        try { process.Start(); }
        catch (Win32Exception e) { throw new IOException($"ADB failed to start ({adbPath}): {e.Message}", e); }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(TimeSpan.FromSeconds(seconds));
        string output, error;
        try
        {
            var reading = process.StandardOutput.ReadToEndAsync(limit.Token);
            var errors = process.StandardError.ReadToEndAsync(limit.Token);
            await process.WaitForExitAsync(limit.Token);
            (output, error) = (await reading, await errors);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            token.ThrowIfCancellationRequested();
            throw new TimeoutException($"ADB gave no answer within {seconds} s: {string.Join(' ', args)}");
        }
        if (process.ExitCode != 0)
            throw new IOException("ADB failed: " + (error.Trim() is { Length: > 0 } text ? text : $"exit code {process.ExitCode}"));
        return output;
    }
}
