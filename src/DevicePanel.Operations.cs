/*
 * Builds and drives one device panel's friend-and-group workflow. It lays out the planner grid and
 * group form, which differ when BuildEdition.IsDeveloper is set. It keeps the device list and
 * selection current across snapshots, and opens or closes the screen mirror. Automation jobs run
 * through Operate, which claims the serial in owner.busy, owns the cancellation source and
 * disables the editable controls until the job ends. RunFriendGroup builds a session once and
 * resumes it on later runs, and PrepareAutomationViewAsync first forces other panels' mirrors of
 * the same serial out of manual control. screenCloseVersion and mirrorTransitionGate keep closes
 * and opens of the mirror in order.
 */
using Microsoft.Win32;
using OaPlatform.Core;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace OaPlatform.Desktop;

public partial class MainWindow
{
    private sealed partial class DevicePanel
    {
        /// <summary>
        /// Fills two containers: the friends panel gets the catalog controls and the shared
        /// friendGrid, and groupSetup gets the group-creation form. Each call appends columns to
        /// the friendGrid field and registers controls in postSignupEditable.
        /// </summary>
        private void AddFriendGroupPlanner(Panel friends, Panel groupSetup)
        {
            var groupContent = new StackPanel { Margin = new(0, 8, 0, 12) };
            friends.Children.Add(new TextBlock { Text = "เลือกจากรายชื่อเพื่อน LINE", FontSize = 18, FontWeight = FontWeights.SemiBold });
            if (BuildEdition.IsDeveloper)
            {
                friends.Children.Add(new TextBlock { Text = "สร้างกลุ่มจากเพื่อนเดิมได้ · เพิ่มเพื่อนอัตโนมัติด้วย ID ยังอยู่ระหว่างทดสอบ", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new(0, 8, 0, 14) });
            }
            friends.Children.Add(groupContent);
            AddCatalogControls(groupContent);
            if (BuildEdition.IsDeveloper)
            {
                groupContent.Children.Add(new TextBlock { Text = "Dev: กรอก ID เพื่อวางแผน หรือโหลดรายชื่อเพื่อนเดิมแล้วติ๊กเลือก", TextWrapping = TextWrapping.Wrap });
            }
            else
            {
                // Non-developer builds get a fixed, styled grid: rows can't be added, deleted or
                // resized, height is capped at 420 and only column headers show.
                friendGrid.CanUserAddRows = false;
                friendGrid.CanUserDeleteRows = false;
                friendGrid.MaxHeight = 420;
                friendGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
                friendGrid.CanUserResizeRows = false;
                friendGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
                friendGrid.RowHeight = 34;
                friendGrid.Background = Brushes.White;
                friendGrid.AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(248, 251, 252));
                friendGrid.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 230, 236));
                var friendHeader = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
                friendHeader.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(242, 247, 249))));
                friendHeader.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(49, 73, 92))));
                friendHeader.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 7, 10, 7)));
                friendHeader.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
                friendGrid.ColumnHeaderStyle = friendHeader;
            }
            if (BuildEdition.IsDeveloper)
            {
                // Developer builds use the stock checkbox column, which needs the cell to enter
                // edit mode before it toggles. The other branch puts a plain CheckBox in a
                // template with a TwoWay binding, so one click writes IncludeInGroup at once.
                friendGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "เลือก", Binding = new Binding(nameof(FriendRow.IncludeInGroup)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            }
            else
            {
                var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
                checkFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(FriendRow.IncludeInGroup)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                friendGrid.Columns.Add(new DataGridTemplateColumn { Header = "เลือก", Width = 52, CellTemplate = new DataTemplate { VisualTree = checkFactory } });
            }
            if (BuildEdition.IsDeveloper)
            {
                friendGrid.Columns.Add(new DataGridTextColumn { Header = "LINE ID / @id", Binding = new Binding(nameof(FriendRow.LineId)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            }
            // The display name is editable only in developer builds. Elsewhere it shows the name
            // taken from the device.
            friendGrid.Columns.Add(new DataGridTextColumn { Header = "ชื่อเพื่อนใน LINE", IsReadOnly = !BuildEdition.IsDeveloper, Binding = new Binding(nameof(FriendRow.ExpectedDisplayName)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // Read-only because SelectionNote is computed from Ambiguous and FromDevice and has no
            // setter.
            friendGrid.Columns.Add(new DataGridTextColumn { Header = "สถานะ", IsReadOnly = true, Binding = new Binding(nameof(FriendRow.SelectionNote)) });
            friendGrid.ItemsSource = friendRows;
            groupContent.Children.Add(friendGrid);
            // Controls in postSignupEditable are disabled while Operate runs. Afterwards they come
            // back only if no registration or friend session is pending unfinished.
            postSignupEditable.Add(friendGrid);
            var createPanel = new StackPanel();
            groupSetup.Children.Add(createPanel);
            createPanel.Children.Add(new TextBlock { Text = "สร้างกลุ่มจากสมาชิกที่เลือก", FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new(0, 8, 0, 16) });
            createPanel.Children.Add(createGroup);
            postSignupEditable.Add(createGroup);
            if (BuildEdition.IsDeveloper)
            {
                createPanel.Children.Add(visibleFriends);
                postSignupEditable.Add(visibleFriends);
            }
            Row(createPanel, "ชื่อกลุ่ม", group);
            if (!BuildEdition.IsDeveloper)
            {
                group.ToolTip = "ชื่อกลุ่มไม่เกิน 50 ตัวอักษร";
            }
            createPanel.Children.Add(new TextBlock { Text = "ชื่อกลุ่มรุ่นนี้รองรับอังกฤษ ตัวเลข ช่องว่าง และ @ . _ + - · ชื่อสมาชิกใช้ภาษาไทยได้เมื่อเห็นในรายการ", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new(0, 0, 0, 12) });
            Row(createPanel, "ชนิดภาพที่ต้องการตั้ง", groupImageKind);
            createPanel.Children.Add(builtInBackground);
            postSignupEditable.Add(builtInBackground);
            Row(createPanel, "ไฟล์ภาพ", groupImagePath);
            if (BuildEdition.IsDeveloper)
            {
                Row(createPanel, "รูป Profile ใน LINE", profileImagePath);
                Row(createPanel, "รูปหน้าแรก LINE", homeBackgroundPath);
            }
            var imageButtons = new WrapPanel();
            createPanel.Children.Add(imageButtons);
            // The picker is registered for disabling during jobs even in builds where the image
            // row is collapsed further down.
            var picker = Button(imageButtons, "เลือกภาพ…", PickImageAsync);
            postSignupEditable.Add(picker);
            if (BuildEdition.IsDeveloper)
            {
                Button(imageButtons, "รีเซ็ตรูป Profile เดิม", socialImage.ResetProfileImageAsync);
                Button(imageButtons, "ล้างพื้นหลัง Soho", socialImage.RemoveHomeBackgroundAsync);
                Button(imageButtons, "รัน 3 รูปที่เลือก", socialImage.SetAllImagesAsync);
            }
            // Hides the image settings in non-developer builds by matching the stored controls by
            // reference. It also hides TextBlock children whose text equals the captions passed to
            // Row for the image kind and file path.
            if (!BuildEdition.IsDeveloper)
            {
                foreach (var hidden in createPanel.Children.OfType<FrameworkElement>().ToArray())
                {
                    if (ReferenceEquals(hidden, groupImageKind) || ReferenceEquals(hidden, builtInBackground) || ReferenceEquals(hidden, groupImagePath) || ReferenceEquals(hidden, imageButtons) || hidden is TextBlock { Text: "ชนิดภาพที่ต้องการตั้ง" or "ไฟล์ภาพ" })
                    {
                        hidden.Visibility = Visibility.Collapsed;
                    }
                }
                createPanel.Children.Add(new TextBlock { Text = "เลือกสมาชิกจากช่องเข้ากลุ่มในแท็บเพิ่มเพื่อน · การตั้งภาพทำบนมือถือได้หลังสร้างกลุ่ม", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new(0, 12, 0, 12) });
                friendGroupStatus.Text = "เลือกสมาชิกและตั้งชื่อกลุ่ม แล้วตรวจแผนก่อนเริ่ม";
                var plannerActions = new WrapPanel();
                createPanel.Children.Add(plannerActions);
                // imageButtons now points at the new visible panel, so the review button below
                // lands there instead of inside the collapsed image-button panel.
                imageButtons = plannerActions;
            }
            // The reference is kept so other members can reach the review button. Its action runs
            // the friend/group job through Operate.
            reviewPlanButton = Button(imageButtons, "ตรวจแผนเพื่อน/กลุ่ม", RunFriendGroupAsync);
            createPanel.Children.Add(friendGroupStatus);
            if (!BuildEdition.IsDeveloper)
            {
                InitializeGroupComposer(friends, groupContent, groupSetup, createPanel);
            }
        }

        /// <summary>
        /// Creates a button, wires its click to the async action through AttachDeviceButton,
        /// appends it to the parent and returns it so callers can register it.
        /// </summary>
        private static Button Button(Panel parent, string label, Func<Task> action)
        {
            var button = new Button { Content = label };
            AttachDeviceButton(button, action);
            parent.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Keeps the selected device, or the remembered serial if nothing is selected, visible
        /// across list refreshes. If that serial is missing from the new list, a placeholder Device
        /// in the "offline" state is built from it. For example, with phone A selected and a new
        /// list of [B], the list becomes [B, A(offline)] if that placeholder is not Ready, and A
        /// stays selected. With no selection and no remembered serial, the list is shown as given.
        /// </summary>
        public void SetDevices(IReadOnlyList<Device> list)
        {
            var selectedDevice = devices.SelectedItem as Device;
            var serial = selectedDevice?.Serial ?? rememberedDeviceSerial;
            var matched = list.FirstOrDefault(device => device.Serial == serial);
            var visible = matched ?? (serial == null ? null : new Device(serial, "offline", selectedDevice?.Model ?? "Android"));
            deviceSelectionVersion++;
            // The flag is true only while the list and selection are replaced. The finally block
            // clears it even if setting either one throws.
            applyingDeviceSnapshot = true;
            try
            {
                devices.ItemsSource = visible is { Ready: false } && matched == null ? list.Append(visible).ToArray() : list;
                devices.SelectedItem = visible;
            }
            finally
            {
                applyingDeviceSnapshot = false;
            }
            // The selected phone went from ready to missing or not ready. Running work is
            // cancelled and the mirror is closed. Bumping screenCloseVersion makes any OpenScreen
            // still waiting return without opening.
            if (selectedDevice?.Ready == true && visible is not { Ready: true })
            {
                Stop();
                screenCloseVersion++;
                mirror.Dispose();
                mirrorSerial = null;
                status.Text = "การเชื่อมต่อขาด · เสียบ USB แล้วกดค้นหาอุปกรณ์เพื่อกลับมาใช้เครื่องเดิม";
            }
            else if (selectedDevice is { Ready: false } && visible is { Ready: true })
            {
                status.Text = "พบเครื่องเดิมแล้ว · ตรวจหน้าจอแล้วกดทำต่อเมื่อต้องการ · ยังไม่เริ่มงานอัตโนมัติ";
            }
            if (!BuildEdition.IsDeveloper)
            {
                UpdateDashboardDevice();
            }
        }

        /// <summary>
        /// Only requests cancellation. Operate's finally block releases the serial, disposes the
        /// source and re-enables controls once the job unwinds.
        /// </summary>
        public void Stop()
        {
            if (cancellation != null)
            {
                status.Text = "กำลังหยุดงาน…";
                cancellation.Cancel();
            }
        }

        public void SuspendForMembership()
        {
            Stop();
            screenCloseVersion++;
            mirror.Dispose();
            mirrorSerial = null;
        }

        /// <summary>
        /// Does what SuspendForMembership does with the mirror. It then clears the password,
        /// confirmation and OTP fields and asks any registration to drop its private data.
        /// </summary>
        public void Release()
        {
            Stop();
            screenCloseVersion++;
            mirror.Dispose();
            registration?.ReleasePrivateData();
            password.Clear();
            passwordConfirm.Clear();
            otp.Clear();
        }

        /// <summary>
        /// Acquiring and at once releasing each matching panel's gate works as a barrier: any
        /// mirror open or close already running for this serial finishes first. Then every panel
        /// controlling this serial is reopened in view-only mode. If any still reports control
        /// enabled, the job is refused. A live view on this panel opens last, only when autoMirror
        /// is checked.
        /// </summary>
        private async Task PrepareAutomationViewAsync(string serial, CancellationToken token)
        {
            foreach (var panel in owner.panels.Where(panel => (panel.devices.SelectedItem as Device)?.Serial == serial))
            {
                await panel.mirrorTransitionGate.WaitAsync(token);
                panel.mirrorTransitionGate.Release();
            }
            foreach (var panel in owner.panels.Where(panel => panel.mirrorSerial == serial && panel.mirror.IsRunning && panel.mirror.IsControlEnabled))
            {
                await panel.OpenScreen(false);
            }
            if (owner.panels.Any(panel => panel.mirrorSerial == serial && panel.mirror.IsRunning && panel.mirror.IsControlEnabled))
            {
                throw new InvalidOperationException("กลับไปดูภาพสดไม่สำเร็จ กรุณาปิดหน้าจอแล้วเริ่มงานอีกครั้ง");
            }
            if (autoMirror.IsChecked == true && !mirror.IsRunning)
            {
                await OpenScreen(false);
            }
        }
        /// <summary>
        /// The first run builds the session and later runs resume it, so a paused job continues
        /// where it stopped. Both edit levels are committed first so values still being typed reach
        /// the FriendRow objects before SelectedFriendTargets reads them. Reserve runs before the
        /// session is stored, so if another panel holds the phone the session is dropped and the
        /// next attempt rebuilds it.
        /// </summary>
        private Task RunFriendGroup() => Operate(async (serial, token) =>
        {
            if (friendGroupSession == null)
            {
                friendGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                friendGrid.CommitEdit(DataGridEditingUnit.Row, true);
                IFriendGroupDataSource source = new InMemoryFriendGroupDataSource(new FriendGroupPlan(SelectedFriendTargets(), createGroup.IsChecked == true, group.Text.Trim(), (GroupImageKind)groupImageKind.SelectedIndex, groupImagePath.Text, visibleFriends.IsChecked == true, builtInBackground.IsChecked == true));
                var plan = await source.LoadAsync(token);
                plan.Validate();
                var profile = await LoadProfileAsync(token);
                var session = profile.CreateSession(serial, plan, await owner.adb.LineVersionAsync(serial, token));
                Reserve(serial);
                friendGroupSession = session;
            }

            // A finished session is not rerun. It stays in place, and Operate keeps the
            // post-signup controls disabled until it is replaced.
            if (friendGroupSession.Completed)
            {
                status.Text = "งานนี้จบแล้ว กดงานใหม่หากต้องการเริ่มอีกรอบ";
                return;
            }
            await PrepareAutomationViewAsync(serial, token);
            // Each progress message from the session is turned into user text and shown as the
            // status.
            await friendGroupSession.RunAsync(owner.adb, message => status.Text = UserFacingText.Message(message), token);
            if (friendGroupSession.Completed)
            {
                status.Text = "ทำงานครบแล้ว · ตรวจผลบนมือถือก่อนเริ่มงานใหม่";
            }
        }, "friends_groups");

        /// Claims the phone for this panel's session; another panel's claim refuses it.
        private void Reserve(string serial)
        {
            // Re-reserving from the same panel succeeds. Only a different panel's entry causes a
            // refusal.
            if (owner.reservations.TryGetValue(serial, out var existingReservation) && !ReferenceEquals(existingReservation, this))
            {
                throw new InvalidOperationException("เครื่องนี้มีงานอยู่อีกช่อง");
            }
            owner.reservations[serial] = this;
        }

        /// <summary>
        /// The close version is captured before waiting on the gate and checked again after each
        /// await. A close from SetDevices, SuspendForMembership or Release during either wait
        /// therefore cancels this open. Manual control is refused while owner.busy holds the
        /// serial, but a live view is still allowed during automation.
        /// </summary>
        private async Task OpenScreen(bool control)
        {
            var closeVersion = screenCloseVersion;
            await mirrorTransitionGate.WaitAsync();
            try
            {
                if (closeVersion != screenCloseVersion)
                {
                    return;
                }
                if (devices.SelectedItem is not Device device || !device.Ready)
                {
                    mirrorStatus.Text = "เลือกเครื่องที่พร้อมใช้งานก่อน";
                    return;
                }
                if (!await owner.EnsureAccessAsync(control ? "manual" : "live_view", slotNumber))
                {
                    return;
                }
                if (closeVersion != screenCloseVersion)
                {
                    return;
                }
                if (control && owner.busy.Contains(device.Serial))
                {
                    mirrorStatus.Text = "พักงานอัตโนมัติก่อนควบคุมเอง · ยังดูภาพสดได้";
                    return;
                }
                // mirrorSerial is set before opening so other panels can match this mirror by
                // serial. The failure branch below clears it again.
                mirrorSerial = device.Serial;
                await mirror.OpenAsync(owner.scrcpyPath.Text.Trim(), owner.AdbPath.Text.Trim(), device.Serial, control);
                mirrorStatus.Text = control ? "ควบคุมเอง · ใช้เมาส์และคีย์บอร์ดได้" : "ภาพสด · กำลังแสดงหน้าจอมือถือ";
            }
            catch (OperationCanceledException)
            {
                mirrorStatus.Text = "ปิดภาพแล้ว · งานอัตโนมัติทำต่อได้";
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or Win32Exception or InvalidOperationException)
            {
                mirrorStatus.Text = BuildEdition.IsDeveloper ? "เปิดหน้าจอไม่สำเร็จ ตรวจตำแหน่ง scrcpy.exe และ USB debugging" : "เปิดหน้าจอไม่สำเร็จ · ตรวจสาย USB และอนุญาตการเชื่อมต่อบนมือถือ แล้วลองอีกครั้ง";
                mirror.Dispose();
                mirrorSerial = null;
            }
            finally
            {
                mirrorTransitionGate.Release();
            }
        }

        private Task RunRegistration(bool confirmExistingAccount = false) =>
            Operate((serial, token) => SignUp.RunAsync(this, serial, confirmExistingAccount, token), "registration");

        /// <summary>
        /// The checks run in order: no job on this panel, a ready device, feature access, and then
        /// rechecks after the access await. Another job may have started, or the selection may have
        /// changed, while access was checked. owner.busy is shared by all panels, so Add failing
        /// means another panel already holds the serial.
        /// </summary>
        private async Task Operate(Func<string, CancellationToken, Task> action, string feature = "manual")
        {
            if (cancellation != null)
            {
                status.Text = "เครื่องนี้กำลังทำงาน";
                return;
            }
            if (devices.SelectedItem is not Device device || !device.Ready)
            {
                status.Text = "เลือกเครื่องที่พร้อม และอนุญาตการเชื่อมต่อบนมือถือก่อน";
                return;
            }
            if (!await owner.EnsureAccessAsync(feature, slotNumber))
            {
                return;
            }
            if (cancellation != null)
            {
                return;
            }
            if ((devices.SelectedItem as Device)?.Serial != device.Serial)
            {
                status.Text = "เปลี่ยนเครื่องระหว่างตรวจสิทธิ์ กรุณากดเริ่มอีกครั้ง";
                return;
            }
            if (!owner.busy.Add(device.Serial))
            {
                status.Text = "อีกช่องกำลังใช้เครื่องนี้อยู่";
                return;
            }
            // The cancellation source is stored before any control is disabled, so Stop can cancel
            // the job from this point on.
            cancellation = new CancellationTokenSource();
            foreach (var control in editable)
            {
                control.IsEnabled = false;
            }
            foreach (var control in postSignupEditable)
            {
                control.IsEnabled = false;
            }
            try
            {
                await action(device.Serial, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                status.Text = "พักแล้ว — ตรวจหน้าจอก่อนทำต่อ";
            }
            catch (Exception exception) when (exception is InvalidOperationException or TimeoutException or IOException or ArgumentException)
            {
                status.Text = UserFacingText.Message(exception.Message);
            }
            catch (Exception)
            {
                status.Text = "เกิดข้อผิดพลาด — ตรวจมือถือและการเชื่อมต่อ";
            }
            finally
            {
                owner.busy.Remove(device.Serial);
                cancellation.Dispose();
                cancellation = null;
                foreach (var control in editable)
                {
                    // Controls are re-enabled only when no session exists. For example, a friend
                    // session paused mid-run is neither null nor completed, so both control sets
                    // stay disabled and the plan can't be edited until the session finishes.
                    control.IsEnabled = registration == null && friendGroupSession == null;
                }
                foreach (var control in postSignupEditable)
                {
                    control.IsEnabled = (registration == null || registration.Completed) && (friendGroupSession == null || friendGroupSession.Completed);
                }
                ScheduleComposerRefresh();
            }
        }

        /// <summary>
        /// One grid row. An ambiguous row can never be selected: setting IncludeInGroup to true on
        /// it stores false but still raises the change, so the bound checkbox reverts.
        /// </summary>
        public sealed class FriendRow : INotifyPropertyChanged
        {
            public bool FromDevice { get; set; }

            /// <summary>
            /// Rows start selected, so a newly added row is included unless it is unticked or
            /// marked ambiguous.
            /// </summary>
            private bool selected = true;
            public bool IncludeInGroup
            {
                get => selected;
                set
                {
                    selected = value && !ambiguous;
                    PropertyChanged?.Invoke(this, new(nameof(IncludeInGroup)));
                }
            }

            private bool ambiguous;
            public bool Ambiguous
            {
                get => ambiguous;
                // Marking a row ambiguous also clears its selection. Clearing the mark later does
                // not reselect the row.
                set
                {
                    ambiguous = value;
                    if (value)
                    {
                        IncludeInGroup = false;
                    }
                    PropertyChanged?.Invoke(this, new(nameof(SelectionNote)));
                }
            }

            /// <summary>
            /// Ambiguous takes priority over origin: an ambiguous device row shows the
            /// duplicate-name note rather than the device label.
            /// </summary>
            public string SelectionNote => Ambiguous ? "ชื่อซ้ำ — เลือกบนมือถือ" : FromDevice ? "จาก LINE" : "Dev";

            public event PropertyChangedEventHandler? PropertyChanged;
            public string LineId { get; set; } = "";
            public string ExpectedDisplayName { get; set; } = "";
            /// <summary>
            /// Name and PreferredName both read and write ExpectedDisplayName. These setters raise
            /// no PropertyChanged.
            /// </summary>
            public string Name { get => ExpectedDisplayName; set => ExpectedDisplayName = value; }
            public string PreferredName { get => ExpectedDisplayName; set => ExpectedDisplayName = value; }
            public string MemoName { get; set; } = "";
            public string ConfidenceLabel => SelectionNote;
        }
    }
}
