/*
 * The device panel's state and the members its other parts call: the fields the constructor in
 * DevicePanel.CardLayout assigns, the dashboard device card, the friend catalog (read through the
 * profile behind the licence gate, cached per device), the selected friend targets and the image
 * actions.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using OaPlatform.Core;

namespace OaPlatform.Desktop;

public partial class MainWindow
{
    sealed partial class DevicePanel
    {
        /// <summary>
        /// The main window whose friendCache, persistedFriendCache, adb client, resources and
        /// dashboard header this panel reads and updates.
        /// </summary>
        readonly MainWindow owner;
        /// <summary>
        /// The panel's number; the shell creates the panels with the numbers 1 to 3.
        /// </summary>
        readonly int slotNumber;
        readonly ComboBox devices;
        readonly ScreenMirror mirror;
        readonly CheckBox autoMirror, createGroup, visibleFriends, builtInBackground, autoAdd, allowAdd, agreeInfo, shareLocation, beacon;
        readonly TextBlock mirrorStatus, status, friendGroupStatus, deviceModel, deviceSerial, deviceState, deviceLineVersion,
            catalogStatus, selectedCount, composerValidation, composerEmpty, selectedEmpty;
        readonly SemaphoreSlim mirrorTransitionGate;
        readonly ComboBox speed, groupImageKind;
        readonly TextBox phone, name, group, groupImagePath, screenView, friendFilter;
        readonly PasswordBox password, passwordConfirm, otp;
        readonly ObservableCollection<FriendRow> friendRows;
        readonly DataGrid friendGrid;
        /// <summary>
        /// Row adds every control it lays out to postSignupEditable, so any code that walks that
        /// list reaches those inputs.
        /// </summary>
        readonly List<Control> editable, postSignupEditable;
        readonly HashSet<FriendRow> observedComposerRows;
        readonly List<Border> composerSteps;
        readonly Border deviceStateBadge;
        readonly StackPanel deviceMetadata;
        readonly ListBox selectedMemberList;
        readonly Button composerCreate;
        TabControl dashboardTabs;
        UniformGrid fields;
        TextBlock otpHint;
        WrapPanel signupActions, friendActions;
        StackPanel groupSetup;
        Button confirmAccount = null!;
        Button? friendRunButton, friendNewButton, reviewPlanButton;
        Border? composerEmptyCard;
        ListCollectionView? selectedMemberView;
        bool composerDirty, composerRefreshQueued, composerLaunching, applyingDeviceSnapshot;
        FriendGroupSession? friendGroupSession;
        RegistrationSession? registration;
        RegistrationResult? registrationResult;
        CancellationTokenSource? cancellation;
        string? mirrorSerial, rememberedDeviceSerial;
        int screenCloseVersion, deviceSelectionVersion;

        // Inputs and buttons of the planning layout that only the constructor in
        // DevicePanel.PlanningLayout lays out.
        readonly TextBox whatsApp = new(), country = new(), title = new(), firstName = new(), lastName = new(), age = new(),
            birthday = new(), reference = new(), donor = new(), mail = new(), profileImagePath = new(), homeBackgroundPath = new();
        readonly CheckBox addFriendsOnly = new() { Content = "เพิ่มเพื่อนอย่างเดียว" };
        Button? watchControl, startFriendGroupButton;
        WrapPanel? friendGroupActions;
        /// <summary>
        /// A new SocialImageActions is created on each read, which loses nothing because the
        /// wrapper holds only the panel reference.
        /// </summary>
        SocialImageActions socialImage => new(this);

        /// <summary>
        /// Null when nothing is selected or the selected item is not a Device; the card, the
        /// catalog and the header all read the device from here.
        /// </summary>
        public Device? DashboardDevice => devices.SelectedItem as Device;

        /// <summary>
        /// Compares the selected tab's content by reference with groupSetup; with no tab selected
        /// the result is false.
        /// </summary>
        public bool IsGroupTabSelected => (dashboardTabs.SelectedItem as TabItem)?.Content == groupSetup;

        /// <summary>
        /// With groups true it picks the tab that holds groupSetup; otherwise it picks the first
        /// enabled tab that is not the group tab. If no tab matches, FirstOrDefault yields null and
        /// the selection is cleared.
        /// </summary>
        public void ShowDashboardTab(bool groups)
        {
            dashboardTabs.SelectedItem = dashboardTabs.Items.OfType<TabItem>()
                .FirstOrDefault(tab => groups ? tab.Content == groupSetup : tab.IsEnabled && tab.Content != groupSetup);
        }

        /// <summary>
        /// A binding with no path passes the whole item to DeviceLabelConverter, so each entry's
        /// text in the device list comes from that converter.
        /// </summary>
        static DataTemplate DeviceLabelTemplate()
        {
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetBinding(TextBlock.TextProperty, new Binding { Converter = new DeviceLabelConverter() });
            return new DataTemplate { VisualTree = label };
        }

        /// <summary>
        /// A resource reference rather than a one-time lookup, so the button follows later changes
        /// to the SecondaryButton resource.
        /// </summary>
        static void ApplyGrayButtonStyle(Button button) => button.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");

        /// <summary>
        /// The handler is async void, so every exception from the action, cancellation included, is
        /// caught here and shown as one generic message box instead of escaping the event.
        /// </summary>
        static void AttachDeviceButton(Button button, Func<Task> action)
            => button.Click += async (_, _) => { try { await action(); } catch (Exception) { MessageBox.Show("ดำเนินการไม่สำเร็จ โปรดตรวจการเชื่อมต่อมือถือแล้วลองอีกครั้ง"); } };

        /// <summary>
        /// Puts the label above the control with an 8-unit gap above and 4 below, then records the
        /// control in postSignupEditable.
        /// </summary>
        void Row(Panel parent, string label, Control control)
        {
            parent.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 4) });
            parent.Children.Add(control);
            postSignupEditable.Add(control);
        }

        /// <summary>
        /// Returns the text width in device-independent units in the grid's own font, using the
        /// grid's DPI so the result matches what the grid draws.
        /// </summary>
        double MeasureGridText(string text) => new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(friendGrid.FontFamily, friendGrid.FontStyle, friendGrid.FontWeight, friendGrid.FontStretch),
            friendGrid.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(friendGrid).PixelsPerDip).Width;

        /// <summary>
        /// Builds the card top to bottom: header, device list, identity row, metadata, auto-mirror
        /// box and actions. It fills the labels once through UpdateDashboardDevice so the card
        /// shows the current selection before any selection change.
        /// </summary>
        UIElement BuildDashboardDeviceCard(FrameworkElement header, WrapPanel actions)
        {
            var card = new StackPanel();
            card.Children.Add(header);
            card.Children.Add(devices);
            var identity = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            deviceStateBadge.Child = deviceState;
            // The badge is added first and docked right, so the names stack, added last, fills the
            // remaining width.
            DockPanel.SetDock(deviceStateBadge, Dock.Right);
            identity.Children.Add(deviceStateBadge);
            var names = new StackPanel();
            names.Children.Add(deviceModel);
            names.Children.Add(deviceSerial);
            identity.Children.Add(names);
            card.Children.Add(identity);
            deviceMetadata.Children.Add(deviceLineVersion);
            card.Children.Add(deviceMetadata);
            card.Children.Add(autoMirror);
            actions.Margin = new Thickness(0, 10, 0, 0);
            card.Children.Add(actions);
            UpdateDashboardDevice();
            return new Border { Style = (Style)owner.FindResource("DashboardCard"), Margin = new Thickness(0, 0, 0, 12), Child = card };
        }

        /// <summary>
        /// Rewrites every label from DashboardDevice; with no device the metadata row is collapsed
        /// and the serial shows a dash.
        /// </summary>
        void UpdateDashboardDevice()
        {
            var device = DashboardDevice;
            deviceModel.Text = device is null ? "เลือกอุปกรณ์เพื่อเริ่มต้น" : device.Model;
            deviceSerial.Text = $"รหัสอุปกรณ์: {device?.Serial ?? "—"}";
            deviceState.Text = DeviceStateLabel(device);
            // Comparing with true treats a null device the same as a device that is not ready.
            deviceState.Foreground = device?.Ready == true ? Brushes.White : Brushes.SlateGray;
            deviceStateBadge.Background = device?.Ready == true
                ? (Brush)owner.FindResource("DashboardPrimary") : new SolidColorBrush(Color.FromRgb(241, 245, 249));
            deviceMetadata.Visibility = device is null ? Visibility.Collapsed : Visibility.Visible;
            // The LINE version is known only after a catalog for this serial has been put in
            // friendCache, either read from the phone or loaded from disk.
            if (device is not null && owner.friendCache.TryGetValue(device.Serial, out var page))
                deviceLineVersion.Text = $"LINE: {page.LineVersion}";
            else
                deviceLineVersion.Text = "LINE: ยังไม่ได้อ่าน";
            owner.UpdateDashboardHeader();
        }

        /// <summary>
        /// The filter is set on the collection's default view, which bindings to friendRows share.
        /// An empty or all-space filter matches every row, because Contains with an empty string is
        /// true.
        /// </summary>
        void AddCatalogControls(StackPanel host)
        {
            var view = CollectionViewSource.GetDefaultView(friendRows);
            view.Filter = item => item is FriendRow row
                && row.ExpectedDisplayName.Contains(friendFilter.Text.Trim(), StringComparison.OrdinalIgnoreCase);
            // Reruns the filter on every keystroke.
            friendFilter.TextChanged += (_, _) => view.Refresh();
            host.Children.Add(new TextBlock { Text = "ค้นหาชื่อ" });
            host.Children.Add(friendFilter);
            var reload = new Button { Content = "อัปเดตรายชื่อจาก LINE", HorizontalAlignment = HorizontalAlignment.Left };
            ApplyGrayButtonStyle(reload);
            // Passing true makes the refresh skip the cached-list check and read the phone again.
            AttachDeviceButton(reload, () => RefreshFriendCatalog(true));
            host.Children.Add(reload);
            host.Children.Add(catalogStatus);
        }

        /// <summary>
        /// Looks in the memory cache first, then in the saved file. A null serial shows an empty
        /// list.
        /// </summary>
        async Task ShowFriendCacheAsync(string? serial)
        {
            FriendCatalogPage? page = null;
            if (serial is not null && !owner.friendCache.TryGetValue(serial, out page))
            {
                try { page = await owner.persistedFriendCache.LoadAsync(serial); }
                catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException) { page = null; }
                // If the selection changed while the file was loading, it returns without touching
                // the list, so an older device's names never replace the current one's.
                if ((devices.SelectedItem as Device)?.Serial != serial) return;
                // Only a page that was found is cached in memory, so a device with no saved list
                // is looked up on disk again next time.
                if (page is not null) owner.friendCache[serial] = page;
            }
            ShowCatalogPage(page, "รายชื่อที่บันทึกไว้");
        }

        Task RefreshFriendCatalog(bool force) => Operate(async (serial, token) =>
        {
            // Without force, a device that already has a cached list returns before any work on
            // the phone.
            if (!force && owner.friendCache.ContainsKey(serial)) return;
            catalogStatus.Text = "กำลังอ่านรายชื่อเพื่อนจาก LINE…";
            try
            {
                // The profile is loaded first, so a missing profile fails before the phone is
                // touched; then the screen is prepared, the list is read and the page is stored in
                // memory before it is saved to disk.
                var profile = await LoadProfileAsync(token);
                await PrepareAutomationViewAsync(serial, token);
                var page = await profile.ReadCatalogAsync(owner.adb, serial, token);
                owner.friendCache[serial] = page;
                await owner.persistedFriendCache.SaveAsync(serial, page, token);
                // The grid is only updated if the same device is still selected once the read
                // finishes.
                if ((devices.SelectedItem as Device)?.Serial == serial) ShowCatalogPage(page, "อ่านรายชื่อแล้ว");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                catalogStatus.Text = UserFacingText.CatalogFailure(exception);
            }
        }, "friends_groups");

        /// A null page clears the previous device's names.
        void ShowCatalogPage(FriendCatalogPage? page, string source)
        {
            // Rows typed by hand stay; rows from the phone are replaced, keeping who was chosen.
            var chosen = friendRows.Where(row => row.FromDevice && row.IncludeInGroup).Select(row => row.ExpectedDisplayName).ToHashSet();
            // ToArray snapshots the rows first, because removing items while enumerating the same
            // collection would throw.
            foreach (var row in friendRows.Where(row => row.FromDevice).ToArray()) friendRows.Remove(row);
            if (page is null)
            {
                catalogStatus.Text = "ยังไม่ได้อ่านรายชื่อจากเครื่องนี้ · กดอัปเดตรายชื่อจาก LINE";
                return;
            }
            // Counts each name with ordinal, case-sensitive comparison. For ["Ann", "Bob", "Ann"]
            // the counts are Ann 2 and Bob 1, so both Ann rows are marked Ambiguous, while "ann"
            // would count separately.
            var counts = page.Names.GroupBy(name => name, StringComparer.Ordinal).ToDictionary(names => names.Key, names => names.Count());
            foreach (var name in page.Names)
                friendRows.Add(new FriendRow { FromDevice = true, ExpectedDisplayName = name, IncludeInGroup = chosen.Contains(name), Ambiguous = counts[name] > 1 });
            deviceLineVersion.Text = $"LINE: {page.LineVersion}";
            // ReadAt is converted to local time before formatting as day/month/year hour:minute.
            catalogStatus.Text = $"{source} {page.Names.Count} รายชื่อ · LINE {page.LineVersion} · {page.ReadAt.ToLocalTime():dd/MM/yyyy HH:mm}";
        }

        /// <summary>
        /// Keeps rows that are ticked, not ambiguous, and have a LINE id or a display name that is
        /// not blank after trimming; both fields are trimmed. A row with LineId "  " and name " Ann
        /// " gives ("", "Ann"). ToArray fixes the result so later edits to the rows do not change
        /// it.
        /// </summary>
        IReadOnlyList<FriendTarget> SelectedFriendTargets() => friendRows
            .Where(row => row.IncludeInGroup && !row.Ambiguous && (row.LineId.Trim().Length > 0 || row.ExpectedDisplayName.Trim().Length > 0))
            .Select(row => new FriendTarget(row.LineId.Trim(), row.ExpectedDisplayName.Trim()))
            .ToArray();

        /// <summary>
        /// The profile is read from a profiles folder beside the executable. When the file is
        /// absent it throws InvalidOperationException with the message shown to the user, and the
        /// token only cancels the file read.
        /// </summary>
        static async Task<FriendGroupAutomationProfile> LoadProfileAsync(CancellationToken token)
        {
            var profilePath = Path.Combine(AppContext.BaseDirectory, "profiles", "friend-group.calibrated.json");
            if (!File.Exists(profilePath))
            {
                throw new InvalidOperationException("ยังไม่พร้อมทำงานอัตโนมัติ กรุณาติดต่อผู้ดูแล · ระหว่างนี้ใช้ปุ่มควบคุมเองได้");
            }
            return FriendGroupAutomationProfile.Load(await File.ReadAllTextAsync(profilePath, token));
        }

        /// The developer edition's three image actions, each run through Operate and the profile.
        sealed class SocialImageActions(DevicePanel panel)
        {
            public Task ResetProfileImageAsync() => Run(SocialImageAction.ResetProfileImage);

            public Task RemoveHomeBackgroundAsync() => Run(SocialImageAction.RemoveHomeBackground);

            public Task SetAllImagesAsync() => Run(SocialImageAction.SetImages);

            /// <summary>
            /// Reads the three image paths from the text boxes at the moment the action runs, asks
            /// the phone for its LINE version, then prepares the screen before running the session.
            /// Each progress message replaces the panel's status text.
            /// </summary>
            Task Run(SocialImageAction action) => panel.Operate(async (serial, token) =>
            {
                var profile = await LoadProfileAsync(token);
                var session = profile.CreateImageSession(serial, action, await panel.owner.adb.LineVersionAsync(serial, token),
                    panel.profileImagePath.Text, panel.homeBackgroundPath.Text, panel.groupImagePath.Text);
                await panel.PrepareAutomationViewAsync(serial, token);
                await session.RunAsync(panel.owner.adb, message => panel.status.Text = UserFacingText.Message(message), token);
            }, "friends_groups");
        }

        internal sealed partial class ComposerBindings(DevicePanel panel)
        {
            /// <summary>
            /// Exposes the panel that the other parts of this class work on.
            /// </summary>
            internal DevicePanel Panel { get; } = panel;
        }
    }
}
