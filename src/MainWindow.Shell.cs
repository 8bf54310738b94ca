/*
 * Puts the window together: three device panels in DevicePages, the membership overlay over them
 * (account forms, transfer notice, bills), the licence gate every device job passes, the periodic
 * membership check and the device search.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OaPlatform.Core;

namespace OaPlatform.Desktop;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Saved friend lists live in an OaPlatform\friend-cache folder under the user's local
        // application data.
        persistedFriendCache = new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OaPlatform", "friend-cache"));
        UserSettings.Visibility = BuildEdition.IsDeveloper ? Visibility.Visible : Visibility.Collapsed;
        scrcpyPath.Text = "scrcpy";
        UserSettings.Children.Add(scrcpyPath);
        // The developer edition drives every panel at once, side by side on one page.
        var allPanels = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        // Creates the panels with the numbers 1 to 3; in the non-developer edition each gets its
        // own tab, labelled with a two-digit number such as 01.
        for (var number = 1; number <= 3; number++)
        {
            var panel = new DevicePanel(this, number);
            panels.Add(panel);
            if (BuildEdition.IsDeveloper) allPanels.Children.Add(panel.Root);
            else DevicePages.Items.Add(new TabItem { Header = $"เครื่อง {number:00}", Content = panel.Root });
        }
        if (BuildEdition.IsDeveloper)
            DevicePages.Items.Add(new TabItem { Header = "ทุกเครื่อง", Content = new ScrollViewer { Content = allPanels, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto } });

        notifyTransfer = new Button { Content = "แจ้งโอนแล้ว" };
        refreshMembership = new Button { Content = "ตรวจสิทธิ์อีกครั้ง", Style = (Style)FindResource("SecondaryButton") };
        membershipClose = new Button { Content = "ปิด", Style = (Style)FindResource("SecondaryButton"), HorizontalAlignment = HorizontalAlignment.Right };
        // The notify button sends the transfer reference, forces a check and reloads bills; the
        // refresh button only runs a normal check.
        notifyTransfer.Click += async (_, _) => await MembershipButtonAsync(false);
        refreshMembership.Click += async (_, _) => await MembershipButtonAsync(true);
        // Close only hides the overlay; ApplyMembership hides this button whenever there is no
        // active membership, so the overlay cannot be dismissed then.
        membershipClose.Click += (_, _) => membershipOverlay!.Visibility = Visibility.Collapsed;
        var content = new StackPanel { MaxWidth = 640, Margin = new Thickness(24) };
        content.Children.Add(membershipClose);
        content.Children.Add(new TextBlock { Text = "สมาชิกและสิทธิ์ใช้งาน", FontSize = 24, FontWeight = FontWeights.SemiBold });
        membershipMessage.Margin = new Thickness(0, 8, 0, 16);
        content.Children.Add(membershipMessage);
        content.Children.Add(BuildAccountForms());
        var transfer = new StackPanel();
        transfer.Children.Add(new TextBlock { Text = "เลขอ้างอิงการโอน" });
        transferReference.Margin = new Thickness(0, 6, 0, 6);
        transfer.Children.Add(transferReference);
        var transferActions = new WrapPanel();
        transferActions.Children.Add(notifyTransfer);
        transferActions.Children.Add(refreshMembership);
        transfer.Children.Add(transferActions);
        content.Children.Add(new Border { Style = (Style)FindResource("DashboardCard"), Child = transfer });
        content.Children.Add(BuildUserBills());
        membershipOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 244, 248, 250)),
            Child = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // A Z-index of 1 and spans of two columns and two rows make the overlay sit over the whole
        // dashboard workspace.
        Panel.SetZIndex(membershipOverlay, 1);
        Grid.SetColumnSpan(membershipOverlay, 2);
        Grid.SetRowSpan(membershipOverlay, 2);
        DashboardWorkspace.Children.Add(membershipOverlay);

        // The live screen hooks membershipOverlay, so it comes after it.
        InitializeDashboardShell();
        InitializeLiveScreen();
        // Sets the state from whatever membership holds at that point, before any network check
        // has run.
        ApplyMembership();
        // Checks once a minute; MembershipButtonAsync returns at once while another check is
        // running, so ticks and clicks never overlap.
        membershipTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        membershipTimer.Tick += async (_, _) => await MembershipButtonAsync(true);
        // The first membership check finishes before the device search starts.
        Loaded += async (_, _) =>
        {
            membershipTimer.Start();
            await MembershipButtonAsync(true);
            await FindDevicesAsync();
        };
        Closed += (_, _) =>
        {
            membershipTimer.Stop();
            foreach (var panel in panels) panel.Release();
        };
    }

    /// <summary>
    /// An inactive membership disables the device pages and shows the overlay; an active one
    /// enables them but leaves the overlay as it was.
    /// </summary>
    void ApplyMembership()
    {
        var active = membership.Active;
        DevicePages.IsEnabled = active;
        if (!active) membershipOverlay!.Visibility = Visibility.Visible;
        membershipClose!.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        membershipMessage.Text = active
            ? $"สิทธิ์ใช้งานพร้อม · ใช้ได้ {membership.Entitlement!.MaxDevices} เครื่อง"
            : !membership.SignedIn
                ? "เข้าสู่ระบบหรือสมัครสมาชิก แล้วสร้างบิลและแจ้งโอนเพื่อเปิดสิทธิ์ใช้งาน"
                : "ยังไม่มีสิทธิ์ใช้งาน · สร้างบิล Basic แจ้งโอน แล้วรอผู้ดูแลตรวจยอด";
        UpdateAccountPresentation();
        UpdateLivePresentation();
    }

    async Task MembershipActionAsync(bool refreshOnly)
    {
        // Notifies only when the reference is non-blank after trimming, and clears the box only
        // after the notify call returns.
        if (!refreshOnly && transferReference.Text.Trim() is { Length: > 0 } reference)
        {
            await membership.NotifyAsync(reference);
            transferReference.Clear();
        }
        await membership.CheckAsync(force: !refreshOnly);
        if (!refreshOnly) await LoadUserBillsAsync();
        ApplyMembership();
    }

    async Task MembershipButtonAsync(bool refreshOnly)
    {
        // accountUiBusy blocks re-entry; the finally block always clears it, even after an error.
        if (accountUiBusy) return;
        accountUiBusy = true;
        UpdateAccountPresentation();
        try
        {
            await MembershipActionAsync(refreshOnly);
        }
        catch (InvalidOperationException exception)
        {
            membershipMessage.Text = exception.Message;
        }
        catch (Exception)
        {
            membershipMessage.Text = "ตรวจสิทธิ์ไม่สำเร็จ กรุณาตรวจอินเทอร์เน็ตแล้วลองใหม่";
        }
        finally
        {
            accountUiBusy = false;
            UpdateAccountPresentation();
        }
    }

    /// <summary>
    /// A failed check is swallowed, and the decision comes only from Allows. When access is refused
    /// the overlay is shown; with an active membership the message names the slot, so slot 2 reads
    /// as 02.
    /// </summary>
    async Task<bool> EnsureAccessAsync(string feature, int slot)
    {
        try
        {
            await membership.CheckAsync();
        }
        catch (Exception)
        {
            // Allows below reads the dropped entitlement as no access.
        }
        if (membership.Allows(feature, slot)) return true;
        ApplyMembership();
        if (membership.Active) membershipMessage.Text = $"แพ็กเกจนี้ยังไม่รวมงานนี้สำหรับเครื่อง {slot:00}";
        membershipOverlay!.Visibility = Visibility.Visible;
        return false;
    }

    async void FindDevices_Click(object sender, RoutedEventArgs e) => await FindDevicesAsync();

    async Task FindDevicesAsync()
    {
        try
        {
            // A new AdbClient is built on each search from the path typed at that moment, and
            // every panel receives the same device list.
            adb = new AdbClient(AdbPath.Text.Trim());
            var list = await adb.DevicesAsync();
            foreach (var panel in panels) panel.SetDevices(list);
            UpdateDashboardHeader();
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException)
        {
            HeaderDeviceStatus.Text = UserFacingText.Message(exception.Message);
        }
    }
}
