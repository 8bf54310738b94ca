/*
 * The shipped automation profile driving the stand-in phone: group creation, resume after a pause,
 * refused targets and versions, the image actions, friend-list reading and its cache, plan checks, and LINE sign-up.
 */
using OaPlatform.Core;

namespace OaPlatform.Tests;

[Collection("adb stub")]
public sealed class FriendGroupTests : IDisposable
{
    const string Launch = "shell monkey -p jp.naver.line.android -c android.intent.category.LAUNCHER 1";
    const string Name = "resource-id='jp.naver.line.android:id/name' text=";
    static readonly string[] GroupScreen = ["content-desc='Chats'", "content-desc='Create chat'", "text='Group'", Name + "'Ann'",
        Name + "'บี'", "text='Next'", "resource-id='jp.naver.line.android:id/group_name_input'", "text='Create'"];
    static readonly FriendGroupPlan TwoMembers = new([new("", "Ann"), new("", "บี")], true, "Team A", GroupImageKind.None, "", false, false);
    /// What running TwoMembers on GroupScreen sends, straight through.
    static readonly string[] GroupLog = [Launch, .. Enumerable.Range(0, 7).Select(Tap), "shell input text Team%sA", Tap(7)];

    readonly string dir = Directory.CreateTempSubdirectory("adb-stub-").FullName;
    readonly AdbClient adb = new(TestPaths.Adb);
    readonly FriendGroupAutomationProfile profile = FriendGroupAutomationProfile.Load(File.ReadAllText(TestPaths.Profile));

    public FriendGroupTests()
    {
        File.WriteAllText(Path.Combine(dir, "devices"), "P1 device Pixel_7\n");
        File.WriteAllText(Path.Combine(dir, "line-version"), "26.16.0\n");
        Environment.SetEnvironmentVariable("ADB_STUB_DIR", dir);
    }

    public void Dispose() => Directory.Delete(dir, true);

    string[] Log => File.Exists(Path.Combine(dir, "log")) ? File.ReadAllLines(Path.Combine(dir, "log")) : [];

    /// The screen every dump returns; node i (given as its XML attributes) has its centre at (50, 100 * (i + 1)).
    void Screen(params string[] nodes) => File.WriteAllText(Path.Combine(dir, "screen.xml"), "<hierarchy>" + string.Concat(nodes.Select((attributes, i)
        => $"<node package='jp.naver.line.android' {attributes} bounds='[0,{100 * i + 80}][100,{100 * i + 120}]' />")) + "</hierarchy>");

    static string Tap(int node) => $"shell input tap 50 {100 * (node + 1)}";

    [Fact]
    public async Task CreateSession_CreatesGroup_TappingMembersByName_AndTypingTheName()
    {
        Screen(GroupScreen);
        var session = profile.CreateSession("P1", TwoMembers, "26.16.0");
        var reports = new List<string>();
        await session.RunAsync(adb, reports.Add, default);
        Assert.Equal(GroupLog, Log);
        Assert.True(session.Completed);
        Assert.Equal("ครบขั้นตอนที่กำหนดในโปรไฟล์", reports[^1]);
    }

    [Fact]
    public async Task RunAsync_ResumesAfterCancel_WithoutRepeatingDoneSteps()
    {
        Screen(GroupScreen);
        var session = profile.CreateSession("P1", TwoMembers, "26.16.0");
        using var pause = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => session.RunAsync(adb, _ => pause.Cancel(), pause.Token));
        Assert.Equal([Launch], Log);
        Assert.False(session.Completed);
        await session.RunAsync(adb, _ => { }, default);
        Assert.Equal(GroupLog, Log);
        Assert.True(session.Completed);
    }

    [Fact]
    public async Task RunAsync_StopsAtAMissingTarget()
    {
        Screen(GroupScreen.Where(node => !node.Contains("บี")).ToArray());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => profile.CreateSession("P1", TwoMembers, "26.16.0").RunAsync(adb, _ => { }, default));
        Assert.Equal("Target missing or ambiguous: memberByName", error.Message);
    }

    [Fact]
    public void CreateSession_RefusesAnUnlistedLineVersion()
        => Assert.Contains("เวอร์ชัน LINE", Assert.Throws<InvalidOperationException>(() => profile.CreateSession("P1", TwoMembers, "13.4.0")).Message);

    [Fact]
    public async Task CreateImageSession_PushesEachChosenImage_AndRefusesNone()
    {
        Screen("content-desc='Home'", "resource-id='jp.naver.line.android:id/my_name'", "content-desc='Profile photo'", "content-desc='Background image'",
            "text='Choose from gallery'", "resource-id='jp.naver.line.android:id/gallery_thumbnail'", "text='Done'");
        var image = Path.Combine(dir, "image.png");
        File.WriteAllText(image, "png");
        var none = Assert.Throws<ArgumentException>(() => profile.CreateImageSession("P1", SocialImageAction.SetImages, "26.16.0", "", " ", ""));
        Assert.Equal("เลือกรูปอย่างน้อยหนึ่งรูป", none.Message);
        await profile.CreateImageSession("P1", SocialImageAction.SetImages, "26.16.0", image, image, "").RunAsync(adb, _ => { }, default);
        string[] Flow(string remote, int photo) => [$"push {image} {remote}", "shell am broadcast -a android.intent.action.MEDIA_SCANNER_SCAN_FILE -d file://" + remote,
            Launch, Tap(0), Tap(1), Tap(photo), Tap(4), Tap(5), Tap(6)];
        Assert.Equal([.. Flow("/sdcard/Pictures/oa-photo.png", 2), .. Flow("/sdcard/Pictures/oa-home.png", 3)], Log);
    }

    [Fact]
    public async Task ReadCatalogAsync_ScrollsUntilAPassAddsNoName()
    {
        Screen("content-desc='Home'", "text='Friends'", Name + "'Ann'", Name + "'บี'", Name + "'Ann'");
        var page = await profile.ReadCatalogAsync(adb, "P1", default);
        Assert.Equal(["Ann", "บี", "Ann"], page.Names);
        Assert.Equal("26.16.0", page.LineVersion);
        Assert.Single(Log, line => line.StartsWith("shell input swipe"));
    }

    [Fact]
    public async Task FriendCatalogCache_KeepsAPagePerSerial()
    {
        var cache = new FriendCatalogCache(Path.Combine(dir, "cache"));
        var page = new FriendCatalogPage(["Ann", "บี"], "26.16.0", DateTimeOffset.Now);
        await cache.SaveAsync("127.0.0.1:5555", page);
        Assert.Equivalent(page, await cache.LoadAsync("127.0.0.1:5555"), strict: true);
        Assert.Null(await cache.LoadAsync("P1"));
        Assert.DoesNotContain(':', Path.GetFileName(Directory.GetFiles(Path.Combine(dir, "cache")).Single()));
    }

    [Theory]
    [InlineData(false, 0, "", "", false, GroupImageKind.None, false, typeof(InvalidOperationException))]
    [InlineData(false, 0, "ann.id", "", false, GroupImageKind.None, false, null)]
    [InlineData(true, 4, "ann.id", "", false, GroupImageKind.None, false, typeof(InvalidOperationException))]
    [InlineData(true, 4, "", "", true, GroupImageKind.None, false, null)]
    [InlineData(true, 0, "", "Ann", false, GroupImageKind.None, false, typeof(ArgumentException))]
    [InlineData(true, 51, "", "Ann", false, GroupImageKind.None, false, typeof(ArgumentException))]
    [InlineData(true, 50, "", "Ann", false, GroupImageKind.GroupProfile, false, typeof(ArgumentException))]
    [InlineData(true, 50, "", "Ann", false, GroupImageKind.ChatBackground, true, null)]
    public void Validate_RefusesIncompletePlans(bool createGroup, int nameLength, string lineId, string member, bool visibleFriends, GroupImageKind image, bool builtIn, Type? error)
    {
        var plan = new FriendGroupPlan([new(lineId, member)], createGroup, new string('A', nameLength), image, "", visibleFriends, builtIn);
        Assert.Equal(error, Record.Exception(plan.Validate)?.GetType());
    }

    [Fact]
    public async Task Registration_WaitsForOtp_StopsAtAnExistingAccount_AndGoesOnWhenConfirmed()
    {
        Screen("text='Create new account'", "resource-id='jp.naver.line.android:id/phone_number'", "text='Next'", "text='Send'",
            "resource-id='jp.naver.line.android:id/verification_code'", "text='This number is already registered to a LINE account.'",
            "text='Create a new account'", "resource-id='jp.naver.line.android:id/display_name'", "resource-id='jp.naver.line.android:id/password'",
            "resource-id='jp.naver.line.android:id/password_confirm'", "resource-id='jp.naver.line.android:id/auto_add_friends'",
            "resource-id='jp.naver.line.android:id/allow_others_to_add'", "resource-id='jp.naver.line.android:id/agree_information_use'",
            "resource-id='jp.naver.line.android:id/share_location'", "resource-id='jp.naver.line.android:id/line_beacon'", "text='OK'");
        var input = new RegistrationInput("081 234 5678", "Ann Lee", "secret1", "secret1", "", false, true, false, false, true);
        var session = profile.CreateRegistration("P1", input, "26.15.1", TimeSpan.Zero);

        Assert.Equal(RegistrationStatus.WaitingForOtp, (await session.RunAsync(adb, _ => { }, false, default)).Status);
        Assert.Equal([Launch, Tap(0), Tap(1), "shell input text +66812345678", Tap(2), Tap(3), Tap(4)], Log);
        session.ProvideOtp("123-456");
        Assert.Equal(RegistrationStatus.ExistingAccount, (await session.RunAsync(adb, _ => { }, false, default)).Status);
        Assert.Equal("shell input text 123456", Log[^1]);
        Assert.Equal(RegistrationStatus.Completed, (await session.RunAsync(adb, _ => { }, true, default)).Status);
        Assert.Equal([Tap(6), Tap(7), "shell input text Ann%sLee", Tap(2), Tap(8), "shell input text secret1", Tap(9), "shell input text secret1",
            Tap(2), Tap(10), Tap(2), Tap(14), Tap(15)], Log[8..]);
        Assert.True(session.Completed);
    }

    [Theory]
    [InlineData("+66 81-234-5678", "Ann Lee", "secret1", "secret1", " 123-456 ", true)]
    [InlineData("02 123 4567", "Ann", "secret1", "secret1", "", false)]
    [InlineData("0812345678", "แอน", "secret1", "secret1", "", false)]
    [InlineData("0812345678", "Ann", "short", "short", "", false)]
    [InlineData("0812345678", "Ann", "secret1", "secret2", "", false)]
    [InlineData("0812345678", "Ann", "secret1", "secret1", "12345a", false)]
    public void RegistrationInput_Validate_ChecksPhoneNamePasswordAndOtp(string phone, string name, string password, string confirm, string otp, bool valid)
        => Assert.Equal(valid, Record.Exception(new RegistrationInput(phone, name, password, confirm, otp, true, true, false, false, false).Validate) is null);
}
