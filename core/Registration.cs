namespace OaPlatform.Core;

public enum RegistrationStatus { WaitingForOtp, ExistingAccount, Completed }

public sealed record RegistrationResult(RegistrationStatus Status, string Message);

/// What the signup form gives; Validate throws ArgumentException with a short Thai message.
/// The five switches are LINE's own sign-up choices (auto-add friends, allow others to add, agree to
/// information use, share location, LINE Beacon).
public sealed record RegistrationInput(
    string Phone, string Name, string Password, string PasswordConfirm, string Otp,
    bool AutoAddFriends, bool AllowOthersToAdd, bool AgreeInformationUse, bool ShareLocation, bool Beacon)
{
    public static string NormalizeOtp(string otp) => throw new NotImplementedException();

    public void Validate() => throw new NotImplementedException();
}

/// The registration steps for one device; run again to continue after an OTP or an account warning.
public sealed class RegistrationSession
{
    public bool Completed => throw new NotImplementedException();

    /// Sets the OTP the next run types (the SMS arrives after the first run stopped for it).
    public void ProvideOtp(string otp) => throw new NotImplementedException();

    public Task<RegistrationResult> RunAsync(AdbClient adb, Action<string> report, bool confirmExistingAccount, CancellationToken token) => throw new NotImplementedException();

    /// Wipes the typed secrets (password, OTP) from memory.
    public void ReleasePrivateData() => throw new NotImplementedException();
}
