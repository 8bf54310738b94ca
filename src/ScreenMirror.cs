/*
 * Runs scrcpy for one phone: view-only unless control is asked for, opened again when the mode or
 * the phone changes. WindowHandle is scrcpy's window once it is shown, for the live card to embed.
 */
using System.Diagnostics;
using System.IO;

namespace OaPlatform.Desktop;

sealed class ScreenMirror : IDisposable
{
    Process? process;
    string? serial;
    bool control;

    public bool IsRunning => process is { HasExited: false };

    public bool IsControlEnabled => IsRunning && control;

    public nint WindowHandle
    {
        get
        {
            if (!IsRunning) return 0;
            process!.Refresh();
            return process.MainWindowHandle;
        }
    }

    public async Task OpenAsync(string scrcpyPath, string adbPath, string serial, bool control)
    {
        if (IsRunning && this.serial == serial && this.control == control) return;
        Dispose();
        var start = new ProcessStartInfo(scrcpyPath.Length == 0 ? "scrcpy" : scrcpyPath) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "--serial", serial, "--window-title", serial }) start.ArgumentList.Add(argument);
        if (!control) start.ArgumentList.Add("--no-control");
        if (adbPath.Length > 0) start.Environment["ADB"] = adbPath;
        process = Process.Start(start) ?? throw new IOException("scrcpy did not start");
        (this.serial, this.control) = (serial, control);
        // scrcpy shows its window once the phone's video arrives; give it a few seconds.
        for (var wait = 0; wait < 50 && WindowHandle == 0; wait++)
        {
            if (process.HasExited) throw new IOException($"scrcpy stopped (exit code {process.ExitCode})");
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It ended on its own in the meantime.
        }
        process.Dispose();
        process = null;
        serial = null;
    }
}
