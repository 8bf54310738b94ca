/*
 * Builds and runs the friend-group composer on a device card, and exposes the card's screen-viewer
 * state. InitializeGroupComposer moves the existing roster grid, group-name box and buttons into a
 * two-card layout: a picker on the left and the selected members, name and create controls on the
 * right. It also hooks roster, row and input changes so they mark the composer dirty and queue a
 * refresh. RefreshComposer rebuilds a plan through ComposerPlan, shows the validation result, and
 * sets the create button and step highlight from it. ConfirmGroupCreationAsync asks for approval,
 * locks the editors while RunFriendGroup runs, and unlocks them afterwards according to the
 * session state.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Runtime.Versioning;
using OaPlatform.Core;
using Microsoft.Win32;
namespace OaPlatform.Desktop;
public partial class MainWindow : Window
{
    sealed partial class DevicePanel
    {
        public Border Root { get; }
        /// <summary>
        /// Reparents existing controls, so it must run once, after those controls exist. It assigns
        /// selectedMemberView, and until then ScheduleComposerRefresh and RefreshComposer return at
        /// once.
        /// </summary>
        void InitializeGroupComposer(Panel friends, StackPanel catalog, Panel groupSetup, StackPanel legacyGroup)
        {
            ContentControl pickerSlot = new();
            // An element can have only one parent, so the grid is detached from catalog before
            // friendRosterHost takes it.
            catalog.Children.Remove(friendGrid);
            friendGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            friendGrid.CanUserResizeColumns = false;
            friendGrid.HorizontalGridLinesBrush = (Brush)owner.FindResource("DashboardBorder");
            friendGrid.Columns[^1].Width = new DataGridLength(130);
            Grid friendRosterHost = new();
            void ResizeFriendGrid(object? sender, SizeChangedEventArgs e)
            {
                // Height-only changes and a zero width are skipped, so the name column is resized
                // only when there is real horizontal space to share.
                if (!e.WidthChanged || e.NewSize.Width <= 0)
                    return;
                // Columns are intentionally unsized. Measure names instead of
                // reserving a broad share for them. The budget is the width of the other visible
                // columns, each counted once; the name column is what is being sized.
                double columnBudget = friendGrid.Columns.Skip(1).Where(
                        column => column.Visibility != Visibility.Collapsed)
                    .Sum(column => column.ActualWidth);
                // 12 is kept back from the host width along with the column budget; nothing is
                // sized when nothing is left or the first column is not a text column.
                double remaining = e.NewSize.Width - 12 - columnBudget;
                if (remaining <= 0 || friendGrid.Columns[0] is not DataGridTextColumn nameColumn)
                    return;
                // The name column fits its widest text, header included, plus 28 of padding,
                // capped at what remains. Example: remaining 188 and a widest name of 120 give
                // 148; a widest name of 200 is capped at 188.
                double widest = nameColumn.Header is string header
                    ? MeasureGridText(header) : 0;
                foreach (FriendRow row in friendRows)
                    widest = Math.Max(widest, MeasureGridText(row.Name));
                // MaxWidth is capped as well, so the column cannot be dragged or auto-grown past
                // the space left for it.
                nameColumn.MaxWidth = remaining;
                nameColumn.Width = new DataGridLength(
                    Math.Max(0, Math.Min(remaining, widest + 28)));
            }
            friendRosterHost.SizeChanged += ResizeFriendGrid;
            friendRosterHost.Children.Add(friendGrid);
            // Shares the host's single cell and sits over the grid. Hit testing is off, so clicks
            // always pass through to the grid underneath.
            Border emptyCard = new Border
            {
                Child = composerEmpty,
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                IsHitTestVisible = false
            };
            composerEmptyCard = emptyCard;
            friendRosterHost.Children.Add(emptyCard);
            catalog.Children.Add(friendRosterHost);
            WrapPanel stepBar = new() { Margin = new Thickness(0, 0, 0, 16) };
            // composerSteps keeps the chips in this order, and RefreshComposer highlights one of
            // them by index 0 to 2.
            foreach (string label in new[] { "1  เลือกเพื่อน", "2  ตั้งชื่อกลุ่ม", "3  ยืนยันและสร้างกลุ่ม" })
            {
                Border chip = new()
                {
                    Child = new TextBlock { Text = label, FontSize = 12 },
                    Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(0, 0, 8, 6)
                };
                composerSteps.Add(chip); stepBar.Children.Add(chip);
            }
            StackPanel leftPanel = new();
            leftPanel.Children.Add(new TextBlock { Text = "เลือกเพื่อน", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            leftPanel.Children.Add(pickerSlot);
            StackPanel selectionPanel = new();
            selectionPanel.Children.Add(new TextBlock { Text = "สมาชิกที่เลือก", FontSize = 18, FontWeight = FontWeights.SemiBold });
            selectionPanel.Children.Add(selectedCount);
            selectionPanel.Children.Add(selectedEmpty);
            // A separate view over the same rows. Its filter shows only included rows that are not
            // Ambiguous, the same rule RefreshComposer uses for the count.
            selectedMemberView = new(friendRows)
            {
                Filter = item => item is FriendRow row && row.IncludeInGroup && !row.Ambiguous
            };
            selectedMemberList.ItemsSource = selectedMemberView;
            // Each selected member stretches across the list without item padding.
            Style selectedMemberItemStyle = new(typeof(ListBoxItem));
            selectedMemberItemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            selectedMemberItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            selectedMemberList.ItemContainerStyle = selectedMemberItemStyle;
            FrameworkElementFactory memberTemplate = new(typeof(DockPanel));
            memberTemplate.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 4));
            FrameworkElementFactory removeButton = new(typeof(Button));
            removeButton.SetValue(ContentControl.ContentProperty, "นำออก");
            removeButton.SetValue(DockPanel.DockProperty, Dock.Right);
            removeButton.SetValue(Control.FontSizeProperty, 12.0);
            removeButton.SetValue(Control.PaddingProperty, new Thickness(8, 4, 8, 4));
            removeButton.SetValue(FrameworkElement.StyleProperty, owner.FindResource("SecondaryButton"));
            // The handler sits on the template, so each generated button finds its row through the
            // DataContext it inherits from the list item.
            removeButton.AddHandler(System.Windows.Controls.Button.ClickEvent, new RoutedEventHandler(
                (sender, e) =>
                {
                    if (sender is Button memberRemove && memberRemove.DataContext is FriendRow row)
                        RemoveComposerMember(row);
                }));
            memberTemplate.AppendChild(removeButton);
            FrameworkElementFactory memberName = new(typeof(TextBlock));
            memberName.SetBinding(TextBlock.TextProperty, new Binding("ExpectedDisplayName"));
            memberName.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            memberName.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            memberTemplate.AppendChild(memberName);
            selectedMemberList.ItemTemplate = new DataTemplate { VisualTree = memberTemplate };
            selectionPanel.Children.Add(selectedMemberList);
            postSignupEditable.Add(selectedMemberList);
            // The review button is detached from its old parent so it can be added to the
            // selection panel below.
            if (reviewPlanButton?.Parent is Panel reviewPlanParent)
                reviewPlanParent.Children.Remove(reviewPlanButton);
            reviewPlanButton?.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            // Both old containers are emptied: legacyGroup is left empty and groupSetup is
            // refilled with the step bar and card grid.
            legacyGroup.Children.Clear();
            groupSetup.Children.Clear();
            selectionPanel.Children.Add(new Border { Height = 1, Background = (Brush)owner.FindResource("DashboardBorder"), Margin = new Thickness(0, 14, 0, 14) });
            selectionPanel.Children.Add(createGroup);
            selectionPanel.Children.Add(new TextBlock { Text = "ชื่อกลุ่ม", Margin = new Thickness(0, 8, 0, 0), FontWeight = FontWeights.SemiBold });
            group.MaxLength = 50;
            group.Margin = new Thickness(0, 6, 0, 8);
            selectionPanel.Children.Add(group);
            selectionPanel.Children.Add(new TextBlock { Text = "ไม่เกิน 50 ตัวอักษร · รุ่นนี้รองรับอังกฤษ ตัวเลข ช่องว่าง และ @ . _ + -", FontSize = 12, Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap });
            selectionPanel.Children.Add(composerValidation);
            if (reviewPlanButton is not null)
                selectionPanel.Children.Add(reviewPlanButton);
            // The task is discarded here, so the click handler returns while the confirmation and
            // run continue asynchronously.
            composerCreate.Click += (_, _) => _ = ConfirmGroupCreationAsync();
            selectionPanel.Children.Add(composerCreate);
            selectionPanel.Children.Add(friendGroupStatus);
            Grid composerGrid = new();
            composerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            composerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            composerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            composerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Border leftCard = new Border
            {
                Child = leftPanel,
                Style = (Style)owner.FindResource("DashboardCard"),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Border rightCard = new Border
            {
                Child = selectionPanel,
                Style = (Style)owner.FindResource("DashboardCard"),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(rightCard, 1);
            composerGrid.Children.Add(leftCard);
            composerGrid.Children.Add(rightCard);
            // At 1040 or wider the cards sit side by side with a 1.6:1 split. Below that the
            // second column collapses to 0 and the right card moves under the left one in row 1.
            // Example: a width of 900 stacks them.
            void ApplyCardLayout(object? sender, SizeChangedEventArgs e)
            {
                if (e.WidthChanged && sender is Grid grid)
                {
                    bool wide = e.NewSize.Width >= 1040;
                    grid.ColumnDefinitions[0].Width = wide ? new GridLength(1.6, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
                    grid.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                    Grid.SetRow(rightCard, wide ? 0 : 1);
                    Grid.SetColumn(rightCard, wide ? 1 : 0);
                    leftCard.Margin = wide ? new Thickness(0, 0, 12, 0) : new Thickness(0, 0, 0, 12);
                }
            }
            composerGrid.SizeChanged += ApplyCardLayout;

            groupSetup.Children.Add(stepBar);
            groupSetup.Children.Add(composerGrid);

            dashboardTabs.BorderThickness = new Thickness(0);
            dashboardTabs.Padding = new Thickness(0);
            foreach (var tab in new[]
            {
                ("กลุ่ม", "ยังไม่มีระบบอ่านรายการกลุ่ม"),
                ("รายการโปรด", "ยังไม่มีข้อมูลรายการโปรด")
            })
            {
                // These tabs stay disabled and only explain themselves. SetShowOnDisabled is
                // needed because WPF hides tooltips on disabled elements by default.
                var item = new TabItem { Header = tab.Item1, IsEnabled = false, Opacity = .50, ToolTip = tab.Item2 };
                ToolTipService.SetShowOnDisabled(item, true);
                dashboardTabs.Items.Add(item);
            }
            // Does nothing if the catalog is already in the slot. Otherwise the catalog is
            // detached from whatever kind of parent holds it, because assigning an element that
            // still has a parent throws.
            void SyncCatalogPlacement()
            {
                if (ReferenceEquals(pickerSlot.Content, catalog))
                    return;
                switch (catalog.Parent)
                {
                    case Panel panel:
                        panel.Children.Remove(catalog);
                        break;
                    case ContentControl content:
                        content.Content = null;
                        break;
                    case Decorator decorator:
                        decorator.Child = null;
                        break;
                }
                pickerSlot.Content = catalog;
            }
            dashboardTabs.SelectionChanged += (sender, e) =>
            {
                // SelectionChanged bubbles up from selectors inside the tabs, such as the grid.
                // Comparing OriginalSource with sender limits the refresh to real tab switches.
                if (ReferenceEquals(e.OriginalSource, sender)) RefreshComposer();
            };
            friendRows.CollectionChanged += ComposerRowsChanged;
            group.TextChanged += (_, _) => ScheduleComposerRefresh();
            createGroup.Checked += (_, _) => RefreshComposer();
            createGroup.Unchecked += (_, _) => RefreshComposer();
            friendFilter.TextChanged += (_, _) => ScheduleComposerRefresh();
            // Hooks the rows that exist now; later additions and removals are tracked through
            // ComposerRowsChanged.
            ObserveComposerRows();
            SyncCatalogPlacement();
            RefreshComposer();
        }

        void ObserveComposerRows()
        {
            // Keeps observedComposerRows equal to friendRows. Rows that are gone are unhooked
            // first, then new rows are hooked once, so no row gets a second PropertyChanged
            // handler.
            foreach (var row in observedComposerRows.Where(row => !friendRows.Contains(row)).ToArray())
            {
                row.PropertyChanged -= ComposerRowChanged;
                observedComposerRows.Remove(row);
            }
            foreach (var row in friendRows.Where(row => !observedComposerRows.Contains(row)))
            {
                row.PropertyChanged += ComposerRowChanged;
                observedComposerRows.Add(row);
            }
        }

        void ComposerRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no old items, so every tracked row is unhooked and the set is
            // rebuilt from the current collection.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var row in observedComposerRows)
                    row.PropertyChanged -= ComposerRowChanged;
                observedComposerRows.Clear();
                ObserveComposerRows();
            }
            else
            {
                if (e.OldItems is not null)
                    foreach (FriendRow row in e.OldItems)
                    {
                        row.PropertyChanged -= ComposerRowChanged;
                        observedComposerRows.Remove(row);
                    }
                if (e.NewItems is not null)
                    foreach (FriendRow row in e.NewItems)
                        if (observedComposerRows.Add(row))
                            row.PropertyChanged += ComposerRowChanged;
            }
            composerDirty = true;
            ScheduleComposerRefresh();
        }

        void ComposerRowChanged(object? sender, PropertyChangedEventArgs e)
        {
            composerDirty = true;
            ScheduleComposerRefresh();
        }

        void ScheduleComposerRefresh()
        {
            // Coalesces bursts of changes. While a refresh is queued, later calls return, so many
            // row edits before the dispatcher runs produce one RefreshComposer.
            if (selectedMemberView is null || composerRefreshQueued) return;
            composerRefreshQueued = true;
            // DataBind priority lets pending binding updates reach the rows before the refresh
            // reads them.
            owner.Dispatcher.BeginInvoke(() =>
            {
                composerRefreshQueued = false;
                RefreshComposer();
            }, System.Windows.Threading.DispatcherPriority.DataBind);
        }

        FriendGroupPlan ComposerPlan()
        {
            // Pending cell and row edits are committed first, so a checkbox that is still being
            // edited counts in SelectedFriendTargets.
            friendGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            friendGrid.CommitEdit(DataGridEditingUnit.Row, true);
            FriendGroupPlan plan = new(
                SelectedFriendTargets(),
                createGroup.IsChecked == true,
                group.Text.Trim(),
                (GroupImageKind)groupImageKind.SelectedIndex,
                groupImagePath.Text,
                visibleFriends.IsChecked == true,
                builtInBackground.IsChecked == true);
            // Throws on an invalid plan. Callers catch InvalidOperationException and
            // ArgumentException and show the message. The ASCII check on the name applies only
            // when a group will be created.
            plan.Validate();
            if (plan.CreateGroup)
                AdbClient.ValidateAsciiInput(plan.GroupName);
            return plan;
        }

        void RefreshComposer()
        {
            if (selectedMemberView is null) return;
            selectedMemberView.Refresh();
            // Uses the same included-and-not-Ambiguous rule as the selected-member filter, so the
            // count matches the list.
            int selected = friendRows.Count(row => row.IncludeInGroup && !row.Ambiguous);
            selectedCount.Text = $"เลือกแล้ว {selected} คน";
            selectedEmpty.Visibility = selected == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The default view can be empty while friendRows still has items, for example when a
            // filter hides every row. The text below tells "no roster loaded" apart from "no
            // match".
            bool rosterEmpty = System.Windows.Data.CollectionViewSource.GetDefaultView(friendRows).IsEmpty;
            if (composerEmptyCard is not null)
                composerEmptyCard.Visibility = rosterEmpty ? Visibility.Visible : Visibility.Collapsed;
            composerEmpty.Text = friendRows.Count == 0
                ? "ยังไม่มีรายชื่อในโปรแกรม\nเลือกเครื่องแล้วโหลดรายชื่อ หรือเพิ่มเพื่อนใน LINE แล้วอัปเดต"
                : "ไม่พบชื่อที่ค้นหาในรายการที่โหลดแล้ว";
            bool valid = false;
            try
            {
                // The plan is built only to validate it; the result is thrown away and success
                // just sets valid.
                ComposerPlan();
                valid = true;
                composerValidation.Text = "ข้อมูลพร้อม · ตรวจรายชื่อและยืนยันก่อนส่งคำสั่งจริง";
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                composerValidation.Text = ex.Message;
            }
            // Runs after validation, so with the create option off its message replaces any
            // validation text and the button stays disabled.
            if (createGroup.IsChecked != true)
            {
                valid = false;
                composerValidation.Text = "เปิดตัวเลือกสร้างกลุ่มเพื่อใช้งานจากเพื่อนที่เลือก";
            }
            bool continuing = friendGroupSession is { Completed: false };
            composerCreate.Content = continuing ? "ทำต่อ" : "สร้างกลุ่ม";
            // Enabled only for a ready device with no launch or cancellable run in progress. It
            // also needs either an unfinished session to continue, or a valid plan with no session
            // at all.
            composerCreate.IsEnabled = devices.SelectedItem is Device { Ready: true }
                && !composerLaunching && cancellation is null
                && (continuing || (valid && friendGroupSession is null));
            // Step 0 while nobody is selected, step 1 while the name is blank or the plan is
            // invalid, otherwise step 2. Example: three members and an empty name highlight the
            // second chip.
            int selectedStep = selected == 0 ? 0 : string.IsNullOrWhiteSpace(group.Text) || !valid ? 1 : 2;
            for (int step = 0; step < composerSteps.Count; step++)
            {
                composerSteps[step].Background = step == selectedStep
                    ? (Brush)owner.FindResource("DashboardPrimary")
                    : new SolidColorBrush(Color.FromRgb(241, 245, 249));
                ((TextBlock)composerSteps[step].Child).Foreground = step == selectedStep
                    ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.SlateGray;
            }
            // The unconfirmed warning appears only when something changed and no session exists;
            // the flag is cleared on every refresh either way.
            if (composerDirty && friendGroupSession is null)
                friendGroupStatus.Text = "ข้อมูลปัจจุบันยังไม่ได้ยืนยัน · ตรวจแผนก่อนเริ่ม";
            composerDirty = false;
        }

        void RemoveComposerMember(FriendRow row)
        {
            // Membership is frozen while a launch or an unfinished session is running, so the plan
            // cannot change under it.
            if (composerLaunching || friendGroupSession is { Completed: false })
                return;
            row.IncludeInGroup = false;
            ScheduleComposerRefresh();
        }

        async Task ConfirmGroupCreationAsync(Func<FriendGroupPlan, bool>? confirm = null)
        {
            // The developer edition goes straight to RunFriendGroup, skipping the busy check, plan
            // validation and confirmation.
            if (BuildEdition.IsDeveloper)
            {
                await RunFriendGroup();
                return;
            }

            if (composerLaunching || cancellation is not null)
            {
                status.Text = "กำลังทำงานอยู่ กรุณาพักงานก่อน";
                return;
            }
            // Continuing a started plan never asks for a second approval.
            if (friendGroupSession is not null)
            {
                await RunFriendGroup();
                return;
            }
            // A failed plan is reported and stops here, before any confirmation is shown or any
            // command is sent.
            FriendGroupPlan plan;
            try { plan = ComposerPlan(); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                friendGroupStatus.Text = ex.Message;
                return;
            }
            // At most ten names are listed, then a count of the rest. Example: 13 members list ten
            // and say there are 3 more.
            string names = string.Join("\n", plan.Members.Take(10).Select(member => "• " + member.ExpectedDisplayName));
            if (plan.Members.Count > 10) names += $"\nและอีก {plan.Members.Count - 10} คน";
            // A caller can pass confirm to decide instead of the message box. The box defaults to
            // No, so a stray Enter does not start the run.
            bool proceed = confirm?.Invoke(plan)
                ?? MessageBox.Show(owner, $"สร้างกลุ่ม “{plan.GroupName}” กับสมาชิก {plan.Members.Count} คน?\n\n{names}\n\nหลังยืนยัน โปรแกรมจะส่งคำสั่งไปยัง LINE จริง",
                    "ยืนยันแผนสร้างกลุ่ม", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            if (!proceed)
            {
                friendGroupStatus.Text = "ยกเลิกก่อนเริ่มงาน · ยังไม่ได้ส่งคำสั่งสร้างกลุ่ม";
                return;
            }
            // Editors and buttons are disabled before the run; null entries in the list are
            // skipped.
            composerLaunching = true;
            foreach (var edit in new Control[] { devices, friendGrid, group, createGroup, selectedMemberList,
                composerCreate, friendRunButton!, friendNewButton! }) if (edit is not null) edit.IsEnabled = false;
            // The finally block restores the controls even if RunFriendGroup throws.
            try { await RunFriendGroup(); }
            finally
            {
                composerLaunching = false;
                // Editors stay locked while a session is unfinished. Device choice stays locked
                // while a registration or any session exists.
                bool locked = friendGroupSession is { Completed: false };
                foreach (var edit in new Control[] { friendGrid, group, createGroup, selectedMemberList })
                    edit.IsEnabled = !locked;
                devices.IsEnabled = registration is null && friendGroupSession is null;
                if (friendRunButton is not null) friendRunButton.IsEnabled = true;
                if (friendNewButton is not null) friendNewButton.IsEnabled = true;
                ScheduleComposerRefresh();
            }
        }

        /// <summary>
        /// True only when the mirror is running for the device shown on the dashboard; ViewerWindow
        /// returns 0 otherwise.
        /// </summary>
        public bool HasSelectedViewer => mirrorSerial == DashboardDevice?.Serial && mirror.IsRunning;
        public bool ViewerControlEnabled => mirror.IsControlEnabled;
        public string ViewerMessage => mirrorStatus.Text;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when a started mirror has stopped, or
        /// when the status text begins with the open-failure prefix.
        /// </summary>
        public bool ViewerFailed => mirrorSerial != null && !mirror.IsRunning
            || mirrorStatus.Text.StartsWith("เปิดหน้าจอไม่สำเร็จ", StringComparison.Ordinal);
        public nint ViewerWindow => HasSelectedViewer ? mirror.WindowHandle : 0;
        public Task OpenDashboardViewer(bool control) => OpenScreen(control);
        /// <summary>Hide only the display; signup or friend-group work keeps running.</summary>
        public void CloseDashboardViewer()
        {
            // An in-flight open must not revive this card after its host hides.
            screenCloseVersion++;
            // Disposes only the mirror. Clearing mirrorSerial makes HasSelectedViewer and
            // ViewerFailed read false until the screen is opened again.
            mirror.Dispose();
            mirrorSerial = null;
            mirrorStatus.Text = "ปิดภาพแล้ว · งานอัตโนมัติทำต่อได้";
        }
    }
}
