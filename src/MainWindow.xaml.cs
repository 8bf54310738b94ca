/*
 * Builds the account, billing and live-screen parts of the main dashboard window in code and keeps
 * them in step with the sign-in state and the selected device panel. One accountUiBusy flag
 * serializes sign-in, registration, logout and bill actions, and each of them ends by clearing
 * password boxes and re-applying membership state. Live-screen work funnels into
 * UpdateLivePresentation, which layout, visibility and window events and a 400 ms timer all call
 * repeatedly. It decides whether the selected panel's viewer window may be mirrored into
 * LiveViewport or the preview must be released. Developer builds skip the live card and drive
 * every device panel at once.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using OaPlatform.Core;

namespace OaPlatform.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the sign-in tab first and the register tab second, in the order the loop below adds
    /// them; it is disabled for the whole of an authentication request.
    /// </summary>
    readonly TabControl accountForms = new();
    readonly StackPanel accountIdentity = new();
    readonly TextBlock accountIdentityText = new();
    readonly TextBlock accountFeedback = new();
    readonly StackPanel userBillRows = new();
    readonly Button createUserBill = new() { Content = "สร้างบิล Basic" };
    readonly Button reloadUserBills = new() { Content = "รีเฟรชประวัติ" };
    /// <summary>
    /// Shared by submit, logout and both bill buttons; a handler that finds it set returns at once,
    /// so only one account request runs at a time.
    /// </summary>
    bool accountUiBusy;
    /// <summary>
    /// Collects both PasswordBoxes of both forms, including the sign-in form's confirm box, which
    /// is never shown, so one call can wipe every secret.
    /// </summary>
    readonly List<PasswordBox> accountSecretInputs = [];
    readonly Dictionary<string, FriendCatalogPage> friendCache = new(StringComparer.Ordinal);
    readonly FriendCatalogCache persistedFriendCache;
    readonly LiveScreenPreview livePreview = new();
    DispatcherTimer? livePresentationTimer;
    /// <summary>
    /// Set only by UpdateLiveLayout; the live mirror is drawn only while this is true.
    /// </summary>
    bool wideLiveLayout;
    /// <summary>
    /// Stays false in developer builds and until InitializeLiveScreen runs, which keeps early
    /// header updates from touching live controls.
    /// </summary>
    bool liveScreenInitialized;
    readonly MembershipClient membership = new();
    readonly TextBlock membershipMessage = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBox transferReference = new() { MaxLength = 80 };
    Border? membershipOverlay;
    Button? membershipClose;
    Button? notifyTransfer, refreshMembership;
    DispatcherTimer? membershipTimer;
    AdbClient adb = new();
    readonly List<DevicePanel> panels = [];
    readonly HashSet<string> busy = [];
    readonly Dictionary<string, DevicePanel> reservations = new(StringComparer.Ordinal);
    readonly TextBox scrcpyPath = new();

    Border BuildAccountForms()
    {
        var panel = new StackPanel();

        // Builds the sign-in form for false and the register form for true; each lambda captures
        // its own boxes and its own register value.
        foreach (var register in new[] { false, true })
        {
            var form = new StackPanel { Margin = new Thickness(12) };

            TextBox? displayName = null;
            if (register)
            {
                form.Children.Add(new TextBlock { Text = "ชื่อผู้ใช้งาน" });
                displayName = new TextBox { MaxLength = 80 };
                form.Children.Add(displayName);
            }

            form.Children.Add(new TextBlock { Text = "อีเมล" });
            var email = new TextBox { MaxLength = 254 };
            form.Children.Add(email);

            form.Children.Add(new TextBlock { Text = register ? "รหัสผ่าน · อย่างน้อย 12 ตัวอักษร" : "รหัสผ่าน" });
            var password = new PasswordBox { MaxLength = 128, Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 10) };
            form.Children.Add(password);
            // Created for both forms but placed only in the register form, so on sign-in it stays
            // empty and the mismatch check is skipped.
            var confirm = new PasswordBox { MaxLength = 128, Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 10) };
            accountSecretInputs.Add(password);
            accountSecretInputs.Add(confirm);
            if (register)
            {
                form.Children.Add(new TextBlock { Text = "ยืนยันรหัสผ่าน" });
                form.Children.Add(confirm);
            }

            var submit = new Button { Content = register ? "สมัครสมาชิก" : "เข้าสู่ระบบ" };
            form.Children.Add(submit);
            submit.Click += async (_, _) =>
            {
                if (accountUiBusy) return;
                // Checked before the busy flag is set, so a mismatch leaves the form enabled and
                // sends nothing.
                if (register && password.Password != confirm.Password)
                {
                    accountFeedback.Text = "รหัสผ่านยืนยันไม่ตรงกัน";
                    return;
                }

                // The flag is set before UpdateAccountPresentation so the bill and transfer
                // buttons turn off during the request.
                accountUiBusy = true;
                accountForms.IsEnabled = false;
                UpdateAccountPresentation();
                accountFeedback.Text = "กำลังเชื่อมต่อระบบบัญชี…";
                try
                {
                    // A null display name marks a sign-in; register passes the entered name.
                    await membership.AuthenticateAsync(email.Text, password.Password, register ? displayName?.Text : null);
                    // Runs only after authentication succeeds; a failure here lands in the same
                    // catches as a failed sign-in.
                    await MembershipActionAsync(refreshOnly: false);
                    accountFeedback.Text = "เข้าสู่ระบบแล้ว · การสมัครสมาชิกอย่างเดียวไม่ใช่การชำระเงิน";
                }
                catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
                {
                    accountFeedback.Text = exception.Message;
                }
                catch (Exception)
                {
                    accountFeedback.Text = "เชื่อมต่อระบบบัญชีไม่ได้ กรุณาตรวจอินเทอร์เน็ตแล้วลองใหม่";
                }
                finally
                {
                    // Runs on success and failure alike, so passwords never stay in the boxes
                    // after an attempt.
                    ClearAccountSecretInputs();
                    accountUiBusy = false;
                    accountForms.IsEnabled = true;
                    ApplyMembership();
                }
            };

            accountForms.Items.Add(new TabItem
            {
                Header = register ? "สมัครสมาชิก" : "เข้าสู่ระบบ",
                Content = form
            });
        }

        panel.Children.Add(accountForms);
        accountIdentity.Children.Add(accountIdentityText);
        var logout = new Button { Content = "ออกจากระบบ", HorizontalAlignment = HorizontalAlignment.Left };
        logout.Click += async (_, _) =>
        {
            if (accountUiBusy) return;
            accountUiBusy = true;
            logout.IsEnabled = false;
            // Device panels are suspended before the network call, so they stay suspended even
            // when the online logout fails.
            foreach (var devicePanel in panels) devicePanel.SuspendForMembership();
            try
            {
                await membership.LogoutAsync();
                accountFeedback.Text = "ออกจากระบบแล้ว";
            }
            catch (Exception)
            {
                accountFeedback.Text = "ออกจากระบบในเครื่องแล้ว แต่ยังยกเลิกการเข้าสู่ระบบทางออนไลน์ไม่ได้ กรุณาตรวจอินเทอร์เน็ตแล้วลองอีกครั้ง";
            }
            finally
            {
                ClearAccountSecretInputs();
                // Bills are cleared whatever the logout result, because the local session is gone
                // in both cases.
                userBillRows.Children.Clear();
                accountUiBusy = false;
                logout.IsEnabled = true;
                ApplyMembership();
            }
        };
        accountIdentity.Children.Add(logout);
        panel.Children.Add(accountIdentity);
        panel.Children.Add(accountFeedback);
        panel.Children.Add(new TextBlock
        {
            Text = "ลืมรหัสผ่าน: ติดต่อผู้ดูแล · ระบบยังไม่มีอีเมลรีเซ็ตรหัสผ่าน",
            FontSize = 12,
            Foreground = Brushes.SlateGray,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Style = (Style)FindResource("DashboardCard"),
            Margin = new Thickness(0, 0, 0, 18),
            Child = panel
        };
    }

    void ClearAccountSecretInputs()
    {
        foreach (var input in accountSecretInputs) input.Clear();
    }

    Border BuildUserBills()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "บิลและประวัติชำระ", FontSize = 20, FontWeight = FontWeights.SemiBold });
        var row = new WrapPanel();
        row.Children.Add(createUserBill);
        row.Children.Add(reloadUserBills);
        panel.Children.Add(row);
        createUserBill.Click += async (_, _) => await UserBillActionAsync(true);
        reloadUserBills.Click += async (_, _) => await UserBillActionAsync(false);
        panel.Children.Add(userBillRows);
        panel.Children.Add(new TextBlock
        {
            Text = "แจ้งโอนไม่เท่ากับชำระแล้ว · บิลจะขึ้นชำระแล้วเมื่อผู้ดูแลตรวจยอดจริง",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Brushes.SlateGray
        });
        return new Border
        {
            Style = (Style)FindResource("DashboardCard"),
            Margin = new Thickness(0, 16, 0, 0),
            Child = panel
        };
    }

    void UpdateAccountPresentation()
    {
        // The forms and the identity block are mutually exclusive, switched only by SignedIn.
        accountForms.Visibility = membership.SignedIn ? Visibility.Collapsed : Visibility.Visible;
        accountIdentity.Visibility = membership.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        accountIdentityText.Text = membership.User is { } user ? user.DisplayName + "\n" + user.Email : "";
        // Needs notifyTransfer to be assigned before the first call, or the null-forgiving access
        // throws.
        notifyTransfer!.IsEnabled = createUserBill.IsEnabled = reloadUserBills.IsEnabled = membership.SignedIn && !accountUiBusy;
        if (!membership.SignedIn) userBillRows.Children.Clear();
    }

    async Task UserBillActionAsync(bool create)
    {
        if (accountUiBusy) return;
        accountUiBusy = true;
        UpdateAccountPresentation();
        try
        {
            // If creating fails, the reload is skipped; if creating succeeds but the reload fails,
            // the generic load error is shown even though the bill exists.
            if (create) await membership.CreateBillAsync();
            await LoadUserBillsAsync();
            accountFeedback.Text = create
                ? "สร้างบิลแล้ว · ยังไม่แจ้งชำระและยังไม่เปิดสิทธิ์"
                : "อัปเดตประวัติบิลแล้ว";
        }
        catch (InvalidOperationException exception)
        {
            accountFeedback.Text = exception.Message;
        }
        catch (Exception)
        {
            accountFeedback.Text = "โหลดบิลไม่สำเร็จ กรุณาลองอีกครั้ง";
        }
        finally
        {
            accountUiBusy = false;
            ApplyMembership();
        }
    }

    async Task LoadUserBillsAsync()
    {
        if (!membership.SignedIn)
        {
            userBillRows.Children.Clear();
            return;
        }

        // The list is fetched before clearing, so old rows stay visible if the fetch throws.
        var bills = await membership.ListBillsAsync();
        userBillRows.Children.Clear();
        if (bills.Length == 0)
        {
            userBillRows.Children.Add(new TextBlock { Text = "ยังไม่มีบิล · กดสร้างบิล Basic เพื่อเริ่มต้น", Margin = new Thickness(0, 10, 0, 10) });
        }
        foreach (var bill in bills)
        {
            // Any status other than paid or pending_review, including an unknown one, is shown as
            // awaiting a payment notice.
            var text = bill.Status switch
            {
                "paid" => "ชำระแล้ว · ผู้ดูแลตรวจยอด",
                "pending_review" => "แจ้งแล้ว · รอตรวจยอด",
                _ => "รอแจ้งชำระ"
            };
            userBillRows.Children.Add(new TextBlock
            {
                Text = $"{bill.BillNumber}\nBasic · ฿{bill.Amount:0.00} {bill.Currency} · {text}\nสร้างเมื่อ {bill.CreatedAt.ToLocalTime():dd/MM/yyyy HH:mm}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 12)
            });
        }
    }

    void InitializeDashboardShell()
    {
        UserSettingsUnavailable.Visibility = BuildEdition.IsDeveloper ? Visibility.Collapsed : Visibility.Visible;
        DevicePages.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from selectors nested inside the pages, so only changes
            // whose source is DevicePages itself refresh the header.
            if (Equals(e.Source, DevicePages)) UpdateDashboardHeader();
        };
        UpdateDashboardHeader();
    }

    /// <summary>
    /// Relies on DevicePages and panels sharing the same order; an index of -1 or past the end
    /// gives null, and developer builds always use the first panel.
    /// </summary>
    DevicePanel? SelectedDashboardPanel => BuildEdition.IsDeveloper
        ? panels.FirstOrDefault()
        : DevicePages.SelectedIndex is >= 0 && DevicePages.SelectedIndex < panels.Count
            ? panels[DevicePages.SelectedIndex]
            : null;

    void DashboardNavigation_Click(object sender, RoutedEventArgs e)
    {
        // Developer builds switch the tab on every panel, other builds only on the selected one;
        // sender == NavGroupsButton picks the groups tab.
        if (BuildEdition.IsDeveloper)
            foreach (var panel in panels) panel.ShowDashboardTab(sender == NavGroupsButton);
        else
            SelectedDashboardPanel?.ShowDashboardTab(sender == NavGroupsButton);

        UpdateDashboardHeader();
    }

    void UpdateDashboardHeader()
    {
        var panel = SelectedDashboardPanel;
        var device = panel?.DashboardDevice;
        HeaderDeviceStatus.Text = BuildEdition.IsDeveloper
            ? "โหมดนักพัฒนา · เลือกอุปกรณ์ในแต่ละช่อง"
            : device is null ? "ยังไม่ได้เลือกอุปกรณ์" : $"{device.Model} · {DeviceStateLabel(device)}";
        HeaderDeviceDot.Fill = device?.Ready == true ? (Brush)FindResource("DashboardPrimary") : Brushes.SlateGray;
        // With no panel, IsGroupTabSelected == true is false, so the devices button shows as
        // active.
        NavDevicesButton.Style = (Style)FindResource(panel?.IsGroupTabSelected == true ? "NavigationButton" : "ActiveNavigationButton");
        NavGroupsButton.Style = (Style)FindResource(panel?.IsGroupTabSelected == true ? "ActiveNavigationButton" : "NavigationButton");
        UpdateLivePresentation();
    }

    /// <summary>
    /// A null device yields a null Status and so the not-selected label; states other than the
    /// three listed fall to the generic unavailable label.
    /// </summary>
    static string DeviceStateLabel(Device? device) => device?.Status switch
    {
        "device" => "พร้อมใช้งาน",
        "offline" => "ออฟไลน์",
        "unauthorized" => "รออนุญาตการเชื่อมต่อบนมือถือ",
        null => "ยังไม่ได้เลือก",
        _ => "ไม่พร้อมใช้งาน"
    };

    void InitializeLiveScreen()
    {
        LiveCard.Visibility = BuildEdition.IsDeveloper ? Visibility.Collapsed : Visibility.Visible;
        // Returning here leaves liveScreenInitialized false, so UpdateLivePresentation stays a
        // no-op for the life of the window.
        if (BuildEdition.IsDeveloper) return;

        liveScreenInitialized = true;
        DashboardWorkspace.SizeChanged += (_, _) => UpdateLiveLayout();
        // LayoutUpdated fires after every layout pass, which keeps the preview placed over
        // LiveViewport as the window moves or resizes.
        LiveViewport.LayoutUpdated += (_, _) => UpdateLivePresentation();
        // Needs membershipOverlay to be assigned before this method runs.
        membershipOverlay!.IsVisibleChanged += (_, _) => UpdateLivePresentation();
        IsVisibleChanged += (_, _) => UpdateLivePresentation();
        StateChanged += (_, _) => UpdateLivePresentation();
        Loaded += (_, _) =>
        {
            UpdateLiveLayout();
            UpdateLivePresentation();
            // The timer is created below, but Loaded fires later, so by then it exists.
            livePresentationTimer?.Start();
        };
        // Polling catches panel state that raises no event here, such as ViewerWindow changing
        // from 0.
        livePresentationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        livePresentationTimer.Tick += (_, _) => UpdateLivePresentation();
        Closed += (_, _) =>
        {
            // The timer stops before the preview is disposed, so no tick can attach it again
            // afterwards.
            livePresentationTimer.Stop();
            livePreview.Dispose();
        };
        UpdateLivePresentation();
    }

    void UpdateLiveLayout()
    {
        // At 1200 px or more the card gets a 326 px side column; at 1199 the column collapses to 0
        // and the card moves below the pages with the viewport, device line and help hidden.
        wideLiveLayout = DashboardWorkspace.ActualWidth >= 1200;
        LiveColumn.Width = new GridLength(wideLiveLayout ? 326 : 0);
        Grid.SetColumn(LiveCard, wideLiveLayout ? 1 : 0);
        Grid.SetRow(LiveCard, wideLiveLayout ? 0 : 1);
        LiveCard.Margin = wideLiveLayout ? new Thickness(16, 32, 0, 0) : new Thickness(0, 12, 0, 0);
        LiveViewport.Visibility = wideLiveLayout ? Visibility.Visible : Visibility.Collapsed;
        LiveDevice.Visibility = LiveHelp.Visibility = wideLiveLayout ? Visibility.Visible : Visibility.Collapsed;
        LiveCard.Padding = new Thickness(wideLiveLayout ? 16 : 12);
        Grid.SetColumnSpan(LiveHeading, wideLiveLayout ? 2 : 1);
        Grid.SetRow(LiveActions, wideLiveLayout ? 2 : 0);
        Grid.SetColumn(LiveActions, wideLiveLayout ? 0 : 1);
        Grid.SetColumnSpan(LiveActions, wideLiveLayout ? 2 : 1);
        UpdateLivePresentation();
    }

    void UpdateLivePresentation()
    {
        if (BuildEdition.IsDeveloper || !liveScreenInitialized) return;
        var panel = SelectedDashboardPanel;
        var device = panel?.DashboardDevice;
        var active = panel?.HasSelectedViewer == true;
        LiveDevice.Text = device is null ? "ยังไม่ได้เลือกอุปกรณ์" : $"{device.Model} · {device.Serial}";
        LiveDot.Fill = active ? (Brush)FindResource("DashboardPrimary") : Brushes.SlateGray;

        // A disabled DevicePages counts like a visible overlay, hiding the mirror and disabling
        // the live buttons.
        var overlayVisible = membershipOverlay!.Visibility == Visibility.Visible || !DevicePages.IsEnabled;
        var hostHidden = overlayVisible || !IsVisible || WindowState == WindowState.Minimized;
        LiveOpenButton.IsEnabled = LiveManualButton.IsEnabled = device?.Ready == true && !overlayVisible;
        LiveCloseButton.IsEnabled = active && !overlayVisible;

        // Short-circuiting means Attach runs only when every earlier condition holds, and Place
        // only after Attach succeeds; any false result disposes the preview below.
        var displayingMirror = !hostHidden
            && wideLiveLayout
            && active
            && livePreview.Attach(this, panel!.ViewerWindow)
            && livePreview.Place(this, LiveViewport);
        if (!displayingMirror) livePreview.Dispose();
        LiveEmpty.Visibility = displayingMirror ? Visibility.Collapsed : Visibility.Visible;
        // While active, a ViewerWindow of 0 means the viewer is still opening; otherwise the
        // panel's own message is shown.
        LiveStatus.Text = active
            ? panel!.ViewerWindow == 0 ? "กำลังเปิดหน้าจอมือถือ" : panel.ViewerMessage
            : panel?.ViewerFailed == true ? "การเชื่อมต่อภาพหยุด · กดเปิดภาพสดเพื่อลองอีกครั้ง" : "ยังไม่ได้เปิดภาพสด";
        LiveEmptyText.Text = device is null
            ? "เลือกอุปกรณ์ แล้วเปิดภาพสด"
            : !device.Ready ? DeviceStateLabel(device)
            : active ? "ดูภาพได้ในหน้าต่างมือถือ หากย่อหน้าต่างไว้ ให้เปิดกลับเพื่อดูภาพที่นี่"
            : "เปิดภาพสดเพื่อดูหน้าจอจริงจากอุปกรณ์";
    }

    /// <summary>
    /// The catch inside RequestDashboardViewer keeps exceptions from escaping these async void
    /// handlers.
    /// </summary>
    async void LiveOpen_Click(object sender, RoutedEventArgs e) => await RequestDashboardViewer(false);
    async void LiveManual_Click(object sender, RoutedEventArgs e) => await RequestDashboardViewer(true);

    async Task RequestDashboardViewer(bool control)
    {
        try
        {
            // With no selected panel nothing opens, but the presentation is still refreshed.
            if (SelectedDashboardPanel is { } panel) await panel.OpenDashboardViewer(control);
            UpdateLivePresentation();
        }
        catch (Exception)
        {
            // UpdateLivePresentation rewrites LiveStatus, so while the timer runs this message is
            // replaced within about 400 ms.
            LiveStatus.Text = "เปิดหน้าจอไม่สำเร็จ · ตรวจการเชื่อมต่อแล้วลองอีกครั้ง";
        }
    }

    void LiveClose_Click(object sender, RoutedEventArgs e)
    {
        // The presentation is refreshed at once so the buttons and the mirror reflect the closed
        // viewer before the next tick.
        SelectedDashboardPanel?.CloseDashboardViewer();
        UpdateLivePresentation();
    }
}
