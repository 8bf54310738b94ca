/*
 * AdbClient against the stand-in phone stubs/adb, each test with its own state folder.
 */
using System.Xml;
using OaPlatform.Core;
using OaPlatform.Desktop;

namespace OaPlatform.Tests;

// ADB_STUB_DIR is process-wide: every test class that drives stubs/adb joins this collection, so
// they never run at the same time.
[Collection("adb stub")]
public sealed class AdbClientTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("adb-stub-").FullName;
    readonly AdbClient adb = new(TestPaths.Adb);

    public AdbClientTests()
    {
        Write("devices", "P1 device Pixel_7\nP2 offline Galaxy_A5\nP3 unauthorized -\n");
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", dir);
    }

    public void Dispose() => Directory.Delete(dir, true);

    void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);

    string Log => File.Exists(Path.Combine(dir, "log")) ? File.ReadAllText(Path.Combine(dir, "log")) : "";

    [Fact]
    public async Task DevicesAsync_ReadsStateAndModel()
        => Assert.Equal([new Device("P1", "device", "Pixel 7"), new("P2", "offline", "Galaxy A5"), new("P3", "unauthorized", "Android")],
            await adb.DevicesAsync());

    [Fact]
    public async Task LineVersionAsync_ReadsVersionName_AndRefusesMissingLine()
    {
        Write("line-version", "26.16.0\n");
        Assert.Equal("26.16.0", await adb.LineVersionAsync("P1", default));
        File.Delete(Path.Combine(dir, "line-version"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => adb.LineVersionAsync("P1", default));
    }

    [Fact]
    public async Task LaunchLineAsync_StartsLinesLauncher()
    {
        await adb.LaunchLineAsync("P1", default);
        Assert.Equal("shell monkey -p jp.naver.line.android -c android.intent.category.LAUNCHER 1\n", Log);
    }

    [Theory]
    [InlineData("jp.naver.line.android", "Chats", false)]
    [InlineData("jp.naver.line.android", "This number is already registered to a LINE account.", true)]
    [InlineData("com.android.systemui", "Use an existing account", false)]
    public async Task ScreenAsync_ParsesNodes_AndSpotsLinesAccountWarning(string package, string text, bool warning)
    {
        Write("screen.xml", $"""<?xml version='1.0' encoding='UTF-8' standalone='yes' ?><hierarchy rotation="0"><node class="android.widget.FrameLayout" package="{package}" enabled="true" bounds="[0,0][1080,2400]"><node text="{text}" resource-id="jp.naver.line.android:id/title" class="android.widget.TextView" package="{package}" content-desc="d" enabled="false" bounds="[100,200][301,400]" /></node></hierarchy>""");
        var screen = await adb.ScreenAsync("P1", default);
        Assert.Equal(2, screen.Nodes.Count);
        Assert.Equal(new UiNode(package, "android.widget.TextView", "jp.naver.line.android:id/title", text, "d", false, 200, 300), screen.Nodes[1]);
        Assert.Equal(warning, screen.HasAccountWarning);
    }

    [Theory]
    [InlineData("<hierarchy><node bounds=\"[0,0][1,1]\"></hierarchy>", typeof(XmlException))]
    [InlineData("ERROR: could not get idle state.", typeof(InvalidDataException))]
    public async Task ScreenAsync_RefusesBrokenDump(string dump, Type error)
    {
        Write("screen.xml", dump);
        Assert.IsType(error, await Record.ExceptionAsync(() => adb.ScreenAsync("P1", default)));
    }

    [Theory]
    [InlineData("a@b._+- c", false, "shell input text a@b._+-%sc\n")]
    [InlineData("กลุ่ม A", true, "")]
    public async Task TypeAsync_SendsOnlyAsciiTheValidatorAccepts(string text, bool refused, string logged)
    {
        var error = await Record.ExceptionAsync(() => adb.TypeAsync("P1", text, default));
        Assert.Equal(refused, error is ArgumentException);
        Assert.Equal(logged, Log);
    }

    [Fact]
    public async Task UnknownSerial_GivesIOException_ShownAsConnectionHint()
    {
        var error = await Assert.ThrowsAsync<IOException>(() => adb.TapAsync("NOPE", 1, 2, default));
        Assert.StartsWith("เชื่อมต่อมือถือไม่สำเร็จ", UserFacingText.Message(error.Message));
    }
}
