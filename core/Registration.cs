/*
 * LINE sign-up for the developer edition: the form's input with its checks, and the session that runs
 * the profile's registration steps, stopping for the SMS code and for an existing-account warning.
 */
using System.Text.RegularExpressions;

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
    public static string NormalizeOtp(string otp) => otp.Trim().Replace(" ", "").Replace("-", "");

    /// The phone as LINE's number field takes it: +66 and the nine digits after the 0 or +66.
    internal string TypedPhone => "+66" + (PhoneDigits.StartsWith('+') ? PhoneDigits[3..] : PhoneDigits[1..]);

    string PhoneDigits => Regex.Replace(Phone, @"[\s-]", "");

    public void Validate()
    {
        if (!Regex.IsMatch(PhoneDigits, @"^(\+66|0)[689][0-9]{8}\z"))
            throw new ArgumentException("เบอร์โทรไม่ถูกต้อง · ใช้เบอร์มือถือไทย 0xxxxxxxxx หรือ +66xxxxxxxxx");
        if (!Regex.IsMatch(Name, @"^ *[A-Za-z][A-Za-z ]*\z"))
            throw new ArgumentException("ชื่อใช้ได้เฉพาะตัวอักษรอังกฤษและช่องว่าง");
        if (Password.Length < 6)
            throw new ArgumentException("รหัสผ่าน LINE ต้องมีอย่างน้อย 6 ตัว");
        if (Password != PasswordConfirm)
            throw new ArgumentException("รหัสผ่านทั้งสองช่องไม่ตรงกัน");
        AdbClient.ValidateAsciiInput(Password);
        if (NormalizeOtp(Otp) is { Length: > 0 } otp && !Regex.IsMatch(otp, @"^[0-9]{6}\z"))
            throw new ArgumentException("OTP ต้องเป็นตัวเลข 6 หลัก");
    }
}

/// The registration steps for one device; run again to continue after an OTP or an account warning.
public sealed class RegistrationSession
{
    readonly string serial;
    readonly IReadOnlyList<Step> steps;
    readonly TimeSpan delay;
    RegistrationInput input;
    int next;

    internal RegistrationSession(string serial, RegistrationInput input, IReadOnlyList<Step> steps, TimeSpan delay)
        => (this.serial, this.input, this.steps, this.delay) = (serial, input with { Otp = RegistrationInput.NormalizeOtp(input.Otp) }, steps, delay);

    public bool Completed => next == steps.Count;

    /// Sets the OTP the next run types (the SMS arrives after the first run stopped for it).
    public void ProvideOtp(string otp)
    {
        var given = input with { Otp = RegistrationInput.NormalizeOtp(otp) };
        given.Validate();
        input = given;
    }

    public async Task<RegistrationResult> RunAsync(AdbClient adb, Action<string> report, bool confirmExistingAccount, CancellationToken token)
    {
        RegistrationResult Stop(RegistrationStatus status, string message)
        {
            report(message);
            return new(status, message);
        }
        while (next < steps.Count)
        {
            token.ThrowIfCancellationRequested();
            var step = steps[next];
            if (step.Value.Contains("{otp}") && input.Otp.Length == 0)
                return Stop(RegistrationStatus.WaitingForOtp, "รอรหัส OTP จาก SMS · กรอก OTP แล้วกดทำต่อ");
            if (step.Kind == StepKind.AccountCheck)
            {
                // The warning screen shows only for a number that already has an account; the button
                // that leaves it is tapped only after the user confirmed it on a later run.
                var screen = await adb.ScreenAsync(serial, token);
                if (screen.HasAccountWarning && !confirmExistingAccount)
                    return Stop(RegistrationStatus.ExistingAccount, "เบอร์นี้มีบัญชี LINE เดิม · ตรวจหน้าจอแล้วกดยืนยันบัญชีเดิมเพื่อทำต่อ");
                if (screen.HasAccountWarning)
                    await ProfileSteps.TapAsync(adb, serial, screen, step, token);
            }
            else
                await ProfileSteps.RunAsync(adb, serial, step, step.Value.Replace("{password}", input.Password).Replace("{otp}", input.Otp), token);
            next++;
            report($"สมัคร LINE ขั้นที่ {next}/{steps.Count} เสร็จแล้ว");
            await Task.Delay(delay, token);
        }
        report("ครบขั้นตอนที่กำหนดในโปรไฟล์");
        return new(RegistrationStatus.Completed, "สมัคร LINE ครบขั้นตอนแล้ว · ตรวจผลบนมือถือ");
    }

    /// Wipes the typed secrets (password, OTP) from memory.
    public void ReleasePrivateData() => input = input with { Password = "", PasswordConfirm = "", Otp = "" };
}
