namespace OaPlatform.Core;

/// The three image actions of the developer edition's group page.
public enum SocialImageAction { ResetProfileImage, RemoveHomeBackground, SetImages }

public sealed class FriendGroupAutomationProfile
{
    public static FriendGroupAutomationProfile Load(string json) => throw new NotImplementedException();

    public FriendGroupSession CreateSession(string serial, FriendGroupPlan plan, string lineVersion) => throw new NotImplementedException();

    /// Paths left null or blank are skipped; SetImages needs at least one.
    public FriendGroupSession CreateImageSession(string serial, SocialImageAction action, string lineVersion, string? profileImagePath = null, string? homeBackgroundPath = null, string? groupImagePath = null)
        => throw new NotImplementedException();

    public RegistrationSession CreateRegistration(string serial, RegistrationInput input, string lineVersion, TimeSpan stepDelay) => throw new NotImplementedException();

    public Task<FriendCatalogPage> ReadCatalogAsync(AdbClient adb, string serial, CancellationToken token) => throw new NotImplementedException();
}

/// Runs a profile's steps for one device; resumable after a cancel.
public sealed class FriendGroupSession
{
    public bool Completed => throw new NotImplementedException();

    public Task RunAsync(AdbClient adb, Action<string> report, CancellationToken token) => throw new NotImplementedException();
}
