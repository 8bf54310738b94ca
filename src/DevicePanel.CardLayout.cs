using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace OaPlatform.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class DevicePanel
    {
        public DevicePanel(MainWindow owner, int number)
        {
            observedComposerRows = new();
            composerSteps = new();
            devices = new();
            mirror = new();
            autoMirror = new()
            {
                Content = "เปิดภาพสดเมื่อเลือกเครื่อง / เริ่มงานอัตโนมัติ",
                IsChecked = true
            };
            mirrorStatus = new()
            {
                Text = "ดูภาพสดระหว่างทำงาน · พักงานก่อนสลับไปควบคุมเอง",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            mirrorTransitionGate = new(1, 1);
            speed = new()
            {
                ItemsSource = new[] { "ปกติ · รอหลังคำสั่ง 1 วินาที", "เร็ว · รอหลังคำสั่ง 0.25 วินาที" },
                SelectedIndex = 1
            };
            status = new()
            {
                Text = "รอเลือกอุปกรณ์",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8)
            };
            phone = new();
            name = new();
            group = new();
            friendRows = new();
            friendGrid = new()
            {
                AutoGenerateColumns = false,
                CanUserAddRows = true,
                CanUserDeleteRows = true,
                MinHeight = 140,
                MaxHeight = 260
            };
            createGroup = new() { Content = "สร้างกลุ่มจากสมาชิกที่เลือก", IsChecked = true };
            visibleFriends = new() { Content = "เลือกเพื่อนที่เห็นในหน้าเลือกสมาชิกครั้งแรก (ไม่เลื่อนเลือกเพิ่ม)" };
            builtInBackground = new() { Content = "ใช้พื้นหลังสำเร็จรูปของ LINE แทนไฟล์ภาพ" };
            groupImageKind = new()
            {
                ItemsSource = new[] { "ไม่เปลี่ยนภาพ", "พื้นหลังแชต", "รูปโปรไฟล์กลุ่ม" },
                SelectedIndex = 0
            };
            groupImagePath = new() { IsReadOnly = true };
            friendGroupStatus = new()
            {
                Text = "เพื่อนเดิม: เว้น ID แล้วระบุชื่อ LINE ให้ตรง · เริ่มจากหน้า Chats บนมือถือ · เพิ่มเพื่อนด้วย ID ยังอยู่ระหว่างทดสอบ",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 8)
            };
            password = new() { Padding = new Thickness(8), Margin = new Thickness(0,4,0,10) };
            passwordConfirm = new() { Padding = new Thickness(8), Margin = new Thickness(0,4,0,10) };
            otp = new() { Padding = new Thickness(8), Margin = new Thickness(0,4,0,10), MaxLength = 32 };
            autoAdd = new() { Content = "Auto-add friends", IsChecked = true };
            allowAdd = new() { Content = "Allow others to add me", IsChecked = true };
            agreeInfo = new() { Content = "Agree: การใช้ข้อมูลเพื่อบริการ/โฆษณา", IsChecked = true };
            shareLocation = new() { Content = "แชร์ตำแหน่งกับ LINE", IsChecked = false };
            beacon = new() { Content = "เปิด LINE Beacon", IsChecked = false };
            screenView = new() { IsReadOnly = true, Height = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.Wrap };
            editable = new();
            postSignupEditable = new();
            this.owner = owner;
            slotNumber = number;
            var panel = new StackPanel();
            Root = new Border { Child = panel, Padding = new Thickness(24), Margin = new Thickness(0,0,BuildEdition.IsDeveloper ? 12 : 0,0), Background = Brushes.White, CornerRadius = new CornerRadius(0,16,16,16), BorderBrush = new SolidColorBrush(Color.FromRgb(225,233,238)), BorderThickness=new Thickness(1) };
            deviceModel = new TextBlock { Text = "เลือกอุปกรณ์เพื่อเริ่มต้น", FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            deviceSerial = new TextBlock { Text = "รหัสอุปกรณ์: —", FontSize = 12, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap };
            deviceState = new TextBlock { Text = "ยังไม่ได้เลือก", FontSize = 12, FontWeight = FontWeights.SemiBold };
            deviceStateBadge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249))
            };
            deviceMetadata = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
            deviceLineVersion = new TextBlock { Text = "LINE: ยังไม่ได้อ่าน", FontSize = 12, Foreground = Brushes.SlateGray };
            friendFilter = new TextBox { MaxLength = 128, Height = 38, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 4, 0, 6), ToolTip = "ค้นหาในรายชื่อที่โหลดแล้ว" };
            catalogStatus = new TextBlock { Text = "เลือกเครื่องเพื่อโหลดรายชื่อเพื่อน LINE", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 6, 0, 10) };
            selectedCount = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Brushes.Teal };
            composerValidation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), FontSize = 12 };
            composerEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(16) };
            selectedEmpty = new TextBlock { Text = "ยังไม่ได้เลือกสมาชิก", Foreground = Brushes.SlateGray, Margin = new Thickness(0, 8, 0, 12) };
            selectedMemberList = new ListBox { MaxHeight = 200, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
            composerCreate = new Button { Content = "สร้างกลุ่ม", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(new TextBlock { Text = $"เชื่อมต่อเครื่อง {number:00}", FontWeight = FontWeights.Bold, FontSize = 20, Margin = new Thickness(0,0,0,10) });
            devices.MinWidth = 240;
            devices.ItemTemplate = DeviceLabelTemplate();
            panel.Children.Add(devices);
            editable.Add(devices);
            panel.Children.Add(autoMirror);
            var row = new WrapPanel(); panel.Children.Add(row);
            Button(row, "◉  ดูหน้าจอสด", OpenScreenOnce);
            Button(row, "ควบคุมเอง", OpenScreenPersistent);
            Button(row, "ปิดภาพ", CloseViewer);
            Button(row, "เปิด LINE", RunManualLineLaunch);
            // Card action rows share one outlined secondary treatment.
            foreach (Button rowButton in row.Children.OfType<Button>())
                rowButton.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            // This state belongs beside the mirror/manual actions it governs.
            panel.Children.Add(mirrorStatus);
            var statusWrap = new Border { Child = status, Padding = new Thickness(14,4,14,4), Background = new SolidColorBrush(Color.FromRgb(237,246,250)), CornerRadius = new CornerRadius(10), Margin = new Thickness(0,8,0,12) };
            panel.Children.Add(statusWrap);
            devices.SelectionChanged += OnDeviceSelectionChanged;
            var tabs = new TabControl { Margin = new Thickness(0,12,0,0) };
            dashboardTabs = tabs;
            tabs.SelectionChanged += OnTabChanged;
            panel.Children.Add(tabs);
            StackPanel signupPage = AddTab("สมัครบัญชี");
            if (!BuildEdition.IsDeveloper) speed.ItemsSource = new[] { "มาตรฐาน", "เร็ว" };
            speed.SelectedIndex = 1;
            signupPage.Children.Add(new TextBlock { Text = "ข้อมูลบัญชี", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin=new Thickness(0,8,0,4) });
            signupPage.Children.Add(new TextBlock { Text = "ใช้เบอร์ไทย (+66) · รองรับ LINE ภาษาอังกฤษบน emulator", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 14) });
            fields = new UniformGrid { Columns = BuildEdition.IsDeveloper ? 1 : 2 };
            signupPage.Children.Add(fields);
            AddFieldRow("", phone); AddFieldRow("", name);
            AddFieldRow("", password); AddFieldRow("", passwordConfirm);
            AddField(signupPage, "ความเร็วในการทำงาน", speed);
            var optionsPanel = new StackPanel();
            foreach (CheckBox option in new[] { autoAdd, allowAdd, agreeInfo, shareLocation, beacon })
            {
                optionsPanel.Children.Add(option); editable.Add(option);
            }
            // Progressive disclosure for visibly optional account choices.
            signupPage.Children.Add(new Expander { Header = "ตัวเลือกเพื่อนและการใช้ข้อมูล", Content = optionsPanel, Margin = new Thickness(0, 0, 0, 8) });
            signupPage.Children.Add(new TextBlock { Text = "รหัสยืนยันจาก SMS · OTP 6 หลัก", Margin = new Thickness(0,8,0,0) });
            signupPage.Children.Add(otp);
            otpHint = new TextBlock { Text = "ยังไม่ได้กรอก OTP", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,8) };
            signupPage.Children.Add(otpHint);
            otp.PasswordChanged += UpdateOtpHint;
            signupActions = new WrapPanel { Margin = new Thickness(0,12,0,0) };
            panel.Children.Insert(panel.Children.IndexOf(tabs), signupActions);
            Button(signupActions, "▶  เริ่มสมัคร / ทำต่อ", RunRegistrationStandard);
            Button(signupActions, "พักงาน", StopDevice).SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            confirmAccount = Button(signupActions, "ยืนยันบัญชีเดิมครั้งนี้", ConfirmAndRunRegistration);
            confirmAccount.Visibility = Visibility.Collapsed;
            tabs.SelectionChanged += UpdateSignupVisibility;
            StackPanel groupPage = AddTab("เพิ่มเพื่อน");
            groupSetup = AddTab(BuildEdition.IsDeveloper ? "กลุ่ม / ภาพ" : "สร้างกลุ่ม");
            AddFriendGroupPlanner(groupPage, groupSetup);
            friendActions = new WrapPanel { Margin = new Thickness(0,0,0,6) };
            if (!BuildEdition.IsDeveloper) friendActions.Visibility = Visibility.Collapsed;
            tabs.SelectionChanged += UpdateFriendVisibility;
            friendRunButton = Button(friendActions, "▶  อัตโนมัติ / ทำต่อ", BuildEdition.IsDeveloper ? RunFriendGroup : ConfirmGroupCreation);
            Button(friendActions, "พักงาน", StopAutomation).SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            friendNewButton = Button(friendActions, "งานใหม่", StartNewRound);
            friendNewButton.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            if (!BuildEdition.IsDeveloper)
            {
                tabs.Items.RemoveAt(0);
                tabs.SelectedIndex = 0;
                // Remove the whole task/action block, not merely the tab.
                signupActions.Visibility = Visibility.Collapsed;
            }
            else
            {
                panel.Children.Insert(panel.Children.IndexOf(tabs), friendActions);
            }
            // Developer diagnostics are disclosure content only.
            if (BuildEdition.IsDeveloper)
            {
                var monitorTools = new WrapPanel();
                var monitorPanel = new StackPanel();
                monitorPanel.Children.Add(monitorTools);
                Button(monitorTools, "อ่านหน้าจอ", ReadScreenText);
                monitorPanel.Children.Add(screenView);
                panel.Children.Add(new Expander { Header = "เครื่องมือช่วยตรวจสอบ", Content = monitorPanel, Margin = new Thickness(0,12,0,0) });
            }
            if (!BuildEdition.IsDeveloper)
            {
                Root.Padding = new Thickness(0);
                Root.Background = Brushes.Transparent;
                Root.BorderThickness = new Thickness(0);

                // Keep editable selectors and control bindings attached while
                // reparenting their producing controls into the dashboard card.
                TextBlock retainedHeader = (TextBlock)panel.Children[0];
                retainedHeader.FontSize = 20;
                retainedHeader.Margin = new Thickness(0,0,0,10);

                Root.Child = null;
                panel.Children.Clear();

                var layout = new StackPanel();
                var card = new StackPanel();
                card.Children.Add(BuildDashboardDeviceCard(retainedHeader, row));

                mirrorStatus.FontSize = 12;
                mirrorStatus.Foreground = Brushes.SlateGray;
                card.Children.Add(mirrorStatus);
                statusWrap.Margin = new Thickness(0,4,0,10);
                card.Children.Add(statusWrap);
                card.Children.Add(friendActions);
                tabs.Background = Brushes.White;
                tabs.Margin = new Thickness(0,12,0,0);
                layout.Children.Add(card);
                layout.Children.Add(new Border { Style=(Style)this.owner.FindResource("DashboardCard"), Padding=new Thickness(12), Child=tabs });
                Root.Child = new ScrollViewer { Content=layout, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled, Padding=new Thickness(0,0,6,4) };
            }
        }
        private void AddField(Panel parent, string label, Control input)
        {
            parent.Children.Add(new TextBlock { Text = label });
            parent.Children.Add(input); editable.Add(input);
        }
    }
}
