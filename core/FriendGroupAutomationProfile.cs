/*
 * The calibrated automation profile (profiles/friend-group.calibrated.json): the LINE versions it
 * knows, named screen targets, and the step lists of every flow. It turns a plan, an image action or a
 * sign-up into a concrete list of steps, runs them against a phone one at a time (each target found on
 * a fresh screen dump), and reads the friend list by scrolling until nothing new shows.
 */
using System.Text.Json;

namespace OaPlatform.Core;

/// The three image actions of the developer edition's group page.
public enum SocialImageAction { ResetProfileImage, RemoveHomeBackground, SetImages }

public sealed class FriendGroupAutomationProfile
{
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    readonly ProfileData data;

    FriendGroupAutomationProfile(ProfileData data) => this.data = data;

    TimeSpan Delay => TimeSpan.FromMilliseconds(data.StepDelayMs);

    public static FriendGroupAutomationProfile Load(string json)
        => new(JsonSerializer.Deserialize<ProfileData>(json, Options) ?? throw new InvalidDataException("The automation profile is empty."));

    public FriendGroupSession CreateSession(string serial, FriendGroupPlan plan, string lineVersion)
    {
        CheckVersion(lineVersion);
        plan.Validate();
        var steps = new List<Step>();
        foreach (var friend in plan.Friends.Where(friend => !string.IsNullOrWhiteSpace(friend.LineId)))
            steps.AddRange(Expand("addFriend", new() { ["lineId"] = friend.LineId.Trim() }));
        if (plan.CreateGroup)
        {
            var flags = new HashSet<string>();
            if (plan.UseVisibleFriends) flags.Add("visibleFriends");
            if (plan.ImageKind == GroupImageKind.GroupProfile) flags.Add("groupPhoto");
            if (plan.BuiltInBackground) flags.Add("builtInBackground");
            var vars = new Dictionary<string, string> { ["groupName"] = plan.GroupName.Trim(), ["image"] = plan.ImagePath };
            steps.AddRange(Expand("createGroup", vars, flags, plan.Members.Select(member => member.ExpectedDisplayName.Trim()).ToList()));
            if (plan.ImageKind == GroupImageKind.ChatBackground)
                steps.AddRange(Expand("chatBackground", vars, flags));
        }
        return new(serial, steps, Delay);
    }

    /// Paths left null or blank are skipped; SetImages needs at least one.
    public FriendGroupSession CreateImageSession(string serial, SocialImageAction action, string lineVersion, string? profileImagePath = null, string? homeBackgroundPath = null, string? groupImagePath = null)
    {
        CheckVersion(lineVersion);
        var steps = new List<Step>();
        if (action == SocialImageAction.ResetProfileImage) steps.AddRange(Expand("resetProfileImage", new()));
        else if (action == SocialImageAction.RemoveHomeBackground) steps.AddRange(Expand("removeHomeBackground", new()));
        else
        {
            foreach (var (flow, path) in new[] { ("setProfileImage", profileImagePath), ("setHomeBackground", homeBackgroundPath), ("setGroupImage", groupImagePath) })
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (!File.Exists(path)) throw new ArgumentException("ไม่พบไฟล์รูปที่เลือก: " + Path.GetFileName(path));
                steps.AddRange(Expand(flow, new() { ["image"] = path }));
            }
            if (steps.Count == 0) throw new ArgumentException("เลือกรูปอย่างน้อยหนึ่งรูป");
        }
        return new(serial, steps, Delay);
    }

    public RegistrationSession CreateRegistration(string serial, RegistrationInput input, string lineVersion, TimeSpan stepDelay)
    {
        CheckVersion(lineVersion);
        input.Validate();
        var flags = new HashSet<string>();
        foreach (var (flag, on) in new[] { ("autoAddFriends", input.AutoAddFriends), ("allowOthersToAdd", input.AllowOthersToAdd),
            ("agreeInformationUse", input.AgreeInformationUse), ("shareLocation", input.ShareLocation), ("beacon", input.Beacon) })
            if (on) flags.Add(flag);
        // Password and OTP stay placeholders here; the session fills them in as it types them.
        var steps = Expand("registration", new() { ["phone"] = input.TypedPhone, ["name"] = input.Name.Trim() }, flags);
        return new(serial, input, steps, stepDelay);
    }

    public async Task<FriendCatalogPage> ReadCatalogAsync(AdbClient adb, string serial, CancellationToken token)
    {
        var version = await adb.LineVersionAsync(serial, token);
        CheckVersion(version);
        foreach (var step in Expand("openFriendList", new()))
        {
            await ProfileSteps.RunAsync(adb, serial, step, step.Value, token);
            await Task.Delay(Delay, token);
        }
        var selector = Target(data.Catalog.Name);
        var names = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int pass = 0; pass < data.Catalog.MaxPasses; pass++)
        {
            int before = names.Count;
            var onScreen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var node in (await adb.ScreenAsync(serial, token)).Nodes.Where(node => ProfileSteps.Matches(node, selector)))
                if (node.Text.Trim() is { Length: > 0 } name && (onScreen[name] = onScreen.GetValueOrDefault(name) + 1) > counts.GetValueOrDefault(name))
                {
                    counts[name] = onScreen[name];
                    names.Add(name);
                }
            if (names.Count == before) break;
            var swipe = data.Catalog.Swipe;
            await adb.SwipeAsync(serial, swipe[0], swipe[1], swipe[2], swipe[3], token);
            await Task.Delay(Delay, token);
        }
        return new(names, version, DateTimeOffset.Now);
    }

    void CheckVersion(string lineVersion)
    {
        if (!data.LineVersions.Contains(lineVersion.Trim()))
            throw new InvalidOperationException($"เวอร์ชัน LINE {lineVersion} ยังไม่รองรับ · รองรับ {string.Join(" / ", data.LineVersions)} ภาษาอังกฤษ");
    }

    Selector Target(string name)
        => data.Targets.TryGetValue(name, out var selector) ? selector : throw new InvalidDataException("The automation profile has no target " + name);

    /// The concrete steps of one flow: `when` flags pick steps, `eachMember` repeats a step per member,
    /// {placeholders} are filled from vars (those not in vars are left for the session).
    List<Step> Expand(string flow, Dictionary<string, string> vars, IReadOnlySet<string>? flags = null, IReadOnlyList<string>? members = null)
    {
        if (!data.Flows.TryGetValue(flow, out var specs)) throw new InvalidDataException("The automation profile has no flow " + flow);
        var steps = new List<Step>();
        foreach (var spec in specs)
        {
            if (spec.When is { } when && (flags?.Contains(when.TrimStart('!')) ?? false) == when.StartsWith('!')) continue;
            foreach (var member in spec.EachMember ? members ?? [] : [""])
            {
                string Fill(string text) => vars.Aggregate(text.Replace("{member}", member), (filled, pair) => filled.Replace("{" + pair.Key + "}", pair.Value));
                if (spec.Launch)
                    steps.Add(new(StepKind.Launch, "launch", null, "", null));
                else if ((spec.Tap ?? spec.AccountCheck) is { } name)
                {
                    var target = Target(name);
                    steps.Add(new(spec.Tap is null ? StepKind.AccountCheck : StepKind.Tap, name, target with { Text = target.Text is null ? null : Fill(target.Text) }, "", spec.Match));
                }
                else if (spec.Type is { } type)
                {
                    var text = Fill(type);
                    if (!text.Contains('{')) AdbClient.ValidateAsciiInput(text);
                    steps.Add(new(StepKind.Type, "type", null, text, null));
                }
                else if (spec.Push is { } push)
                {
                    var local = Fill(push);
                    steps.Add(new(StepKind.Push, $"{data.PhoneFolder}/{spec.To}{Path.GetExtension(local)}", null, local, null));
                }
                else throw new InvalidDataException($"The automation profile has a step without an action in {flow}");
            }
        }
        return steps;
    }
}

/// Runs a profile's steps for one device; resumable after a cancel.
public sealed class FriendGroupSession
{
    readonly string serial;
    readonly IReadOnlyList<Step> steps;
    readonly TimeSpan delay;
    int next;

    internal FriendGroupSession(string serial, IReadOnlyList<Step> steps, TimeSpan delay) => (this.serial, this.steps, this.delay) = (serial, steps, delay);

    public bool Completed => next == steps.Count;

    public async Task RunAsync(AdbClient adb, Action<string> report, CancellationToken token)
    {
        while (next < steps.Count)
        {
            token.ThrowIfCancellationRequested();
            await ProfileSteps.RunAsync(adb, serial, steps[next], steps[next].Value, token);
            // Counted as done before the wait, so a cancel during the wait does not repeat it.
            next++;
            report($"ขั้นที่ {next}/{steps.Count} เสร็จแล้ว");
            await Task.Delay(delay, token);
        }
        report("ครบขั้นตอนที่กำหนดในโปรไฟล์");
    }
}

enum StepKind { Launch, Tap, Type, Push, AccountCheck }

/// One concrete step. Tap and AccountCheck: Name is the target. Type: Value is the text. Push: Value
/// is the local file and Name the path on the phone. Match: null = exactly one node, "first", "all".
sealed record Step(StepKind Kind, string Name, Selector? Selector, string Value, string? Match);

sealed record Selector(string? Id = null, string? Text = null, string? Desc = null, string? Class = null);

sealed record StepSpec(bool Launch = false, string? Tap = null, string? Match = null, string? Type = null, string? Push = null,
    string? To = null, string? AccountCheck = null, string? When = null, bool EachMember = false);

sealed record CatalogSpec(string Name, int[] Swipe, int MaxPasses);

sealed record ProfileData(string[] LineVersions, int StepDelayMs, string PhoneFolder, Dictionary<string, Selector> Targets,
    Dictionary<string, StepSpec[]> Flows, CatalogSpec Catalog);

static class ProfileSteps
{
    public static async Task RunAsync(AdbClient adb, string serial, Step step, string text, CancellationToken token)
    {
        switch (step.Kind)
        {
            case StepKind.Launch: await adb.LaunchLineAsync(serial, token); break;
            case StepKind.Type: await adb.TypeAsync(serial, text, token); break;
            case StepKind.Push: await adb.PushAsync(serial, step.Value, step.Name, token); break;
            default: await TapAsync(adb, serial, await adb.ScreenAsync(serial, token), step, token); break;
        }
    }

    public static async Task TapAsync(AdbClient adb, string serial, ScreenSnapshot screen, Step step, CancellationToken token)
    {
        var found = screen.Nodes.Where(node => Matches(node, step.Selector!)).ToList();
        if (step.Match is "first" or "all" ? found.Count == 0 : found.Count != 1)
            throw new InvalidOperationException("Target missing or ambiguous: " + step.Name);
        foreach (var node in step.Match == "first" ? found.Take(1) : found)
            await adb.TapAsync(serial, node.X, node.Y, token);
    }

    public static bool Matches(UiNode node, Selector selector)
        => (selector.Id is null || node.Id == selector.Id) && (selector.Text is null || node.Text == selector.Text)
            && (selector.Desc is null || node.Description == selector.Desc) && (selector.Class is null || node.Class == selector.Class);
}
