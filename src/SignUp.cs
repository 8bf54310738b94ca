/*
 * The developer edition's LINE account registration for one device panel: reads the signup form,
 * runs core's registration steps through the profile and shows where they stopped (the SMS OTP,
 * LINE's existing-account warning, or done).
 */
using System.Windows;
using OaPlatform.Core;

namespace OaPlatform.Desktop;

public partial class MainWindow
{
    sealed partial class DevicePanel
    {
        static class SignUp
        {
            public static async Task RunAsync(DevicePanel panel, string serial, bool confirmExistingAccount, CancellationToken token)
            {
                var otp = RegistrationInput.NormalizeOtp(panel.otp.Password);
                if (panel.registration is null)
                {
                    var input = new RegistrationInput(panel.phone.Text.Trim(), panel.name.Text.Trim(), panel.password.Password,
                        panel.passwordConfirm.Password, otp, panel.autoAdd.IsChecked == true, panel.allowAdd.IsChecked == true,
                        panel.agreeInfo.IsChecked == true, panel.shareLocation.IsChecked == true, panel.beacon.IsChecked == true);
                    input.Validate();
                    var profile = await LoadProfileAsync(token);
                    var session = profile.CreateRegistration(serial, input, await panel.owner.adb.LineVersionAsync(serial, token),
                        TimeSpan.FromSeconds(panel.speed.SelectedIndex == 0 ? 1 : 0.25));
                    panel.Reserve(serial);
                    panel.registration = session;
                }
                else if (otp.Length > 0)
                {
                    panel.registration.ProvideOtp(otp);
                }
                panel.password.Clear();
                panel.passwordConfirm.Clear();
                await panel.PrepareAutomationViewAsync(serial, token);
                var result = await panel.registration.RunAsync(panel.owner.adb, message => panel.status.Text = UserFacingText.Message(message), confirmExistingAccount, token);
                panel.registrationResult = result;
                panel.confirmAccount.Visibility = result.Status == RegistrationStatus.ExistingAccount ? Visibility.Visible : Visibility.Collapsed;
                panel.status.Text = result.Message;
                if (result.Status == RegistrationStatus.Completed)
                {
                    panel.otp.Clear();
                    panel.registration.ReleasePrivateData();
                }
            }
        }
    }
}
