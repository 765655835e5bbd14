/*
 * Builds the main window's whole WPF visual tree in code. It also holds the shared timing, relay
 * and retry constants, and the helper types that carry prepared incremental tile batches.
 * InitializeComponent hooks the window events and then calls the Build* methods. Those methods
 * create controls, store them in the internal fields, attach handlers and return containers that
 * the caller places in grid cells. Navigation sits in the first column and the page area in the
 * second; the full-screen, approval and toast layers span both columns. For tile rendering,
 * ReadyIncrementalRenderItem pairs received frames with a PreparedIncrementalTileBatch and
 * releases the batch's pooled atlases when done.
 */
using Microsoft.Win32;
using RemoteSupport.App.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Numerics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfApplication = global::System.Windows.Application;
using WpfBitmapFrame = global::System.Windows.Media.Imaging.BitmapFrame;
using WpfBitmapSource = global::System.Windows.Media.Imaging.BitmapSource;
using WpfCheckBox = global::System.Windows.Controls.CheckBox;
using WpfClipboard = global::System.Windows.Clipboard;
using WpfColor = global::System.Windows.Media.Color;
using WpfCursors = global::System.Windows.Input.Cursors;
using WpfDataFormats = global::System.Windows.DataFormats;
using WpfDataObject = global::System.Windows.DataObject;
using WpfDragDrop = global::System.Windows.DragDrop;
using WpfFileDialog = global::Microsoft.Win32.OpenFileDialog;
using WpfListBox = global::System.Windows.Controls.ListBox;
using WpfListBoxItem = global::System.Windows.Controls.ListBoxItem;
using WpfMenuItem = global::System.Windows.Controls.MenuItem;
using WpfPoint = global::System.Windows.Point;
using WpfRect = global::System.Windows.Rect;
using WpfResizeMode = global::System.Windows.ResizeMode;
using WpfScrollBarVisibility = global::System.Windows.Controls.ScrollBarVisibility;
using WpfSize = global::System.Windows.Size;
using WpfSolidColorBrush = global::System.Windows.Media.SolidColorBrush;
using WpfStyle = global::System.Windows.Style;
using WpfTextBox = global::System.Windows.Controls.TextBox;
using WpfVector = global::System.Windows.Vector;
using WpfWindowState = global::System.Windows.WindowState;

namespace RemoteSupport.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Internal, so other code can queue frame presentation at this level. DispatcherPriority.Input
    /// ranks below Render and Loaded but above Background. Queued frames therefore wait behind
    /// pending layout and render work, but run ahead of background and idle work.
    /// </summary>
    internal static readonly DispatcherPriority RemoteFramePresentationPriority = DispatcherPriority.Input;
    /// <summary>
    /// At most one move per interval gives about 125 moves per second at 8 ms. The 12 ms hover
    /// interval allows about 83 per second.
    /// </summary>
    private static readonly TimeSpan TileModeDragMouseMoveInterval = TimeSpan.FromMilliseconds(8);
    private static readonly TimeSpan TileModeHoverMouseMoveInterval = TimeSpan.FromMilliseconds(12);
    /// <summary>
    /// The relay variants are slightly longer than the direct ones: 12 ms (about 83 per second)
    /// against 8 ms for drag, and 14 ms (about 71 per second) against 12 ms for hover.
    /// </summary>
    private static readonly TimeSpan RelayTileModeDragMouseMoveInterval = TimeSpan.FromMilliseconds(12);
    private static readonly TimeSpan RelayTileModeHoverMouseMoveInterval = TimeSpan.FromMilliseconds(14);
    /// <summary>
    /// 33 ms is roughly 30 events per second, the slowest of the five mouse-move intervals.
    /// </summary>
    private static readonly TimeSpan LegacyMouseMoveInterval = TimeSpan.FromMilliseconds(33);
    /// <summary>
    /// A single static instance, so every MainWindow shares the same policy object and any state it
    /// keeps.
    /// </summary>
    private static readonly LatestFramePresentationPolicy RemoteFramePresentationPolicy = new();
    /// <summary>
    /// A 200 ms settle delay, held as a TimeSpan so it can be handed directly to timers and delays.
    /// </summary>
    private static readonly TimeSpan RemoteSharpnessSettleDelay = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Read once, during type initialization. A later change to REMOTESUPPORT_RELAY_URI is not seen
    /// until restart. A null or empty variable falls back to the built-in address. A non-empty
    /// value that is not a valid absolute URI makes the Uri constructor throw, which surfaces as a
    /// TypeInitializationException the first time MainWindow is touched.
    /// </summary>
    private static readonly Uri DefaultRelayUri = new(
        Environment.GetEnvironmentVariable("REMOTESUPPORT_RELAY_URI") is { Length: > 0 } relay ? relay : "wss://relay.example/relay");
    /// <summary>
    /// Six delays in increasing order: 300 ms, 1 s, 2 s, 5 s, 10 s and 30 s. The last entry is the
    /// largest.
    /// </summary>
    private static readonly TimeSpan[] AutomaticRestartDelays =
    {
        TimeSpan.FromMilliseconds(300),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// The null! initializers only silence nullable warnings. Each control field stays null until
    /// its Build* method assigns it during InitializeComponent, so any code that reads these fields
    /// earlier gets null.
    /// </summary>
    internal Grid RootLayoutGrid = null!;
    internal ColumnDefinition NavigationColumn = null!;
    internal Border NavigationPanel = null!;
    internal TextBlock SidebarVersionBadgeText = null!;
    internal Button NavReceive = null!;
    internal Button NavManaged = null!;
    internal Button NavAssist = null!;
    internal Button NavHistory = null!;
    internal Button NavSettings = null!;
    internal Button NavHelp = null!;
    internal Border SidebarAppInfoCard = null!;
    internal TextBlock SidebarFooterVersionText = null!;
    internal TextBlock SidebarFooterFeaturesText = null!;
    internal TextBlock SidebarFooterHostText = null!;
    internal Border GlobalSessionBanner = null!;
    internal TextBlock GlobalSessionText = null!;
    internal Button GlobalEndSessionButton = null!;
    /// <summary>
    /// Starts collapsed in BuildContentArea. It shares the page grid cell with the other pages.
    /// </summary>
    internal RemoteSupport.App.Views.ManagedDevicesView ManagedDevices = null!;
    internal ScrollViewer PageReceive = null!;
    internal StackPanel ReceiveReadyView = null!;
    internal Border HostStatusIcon = null!;
    internal TextBlock HostStatusGlyph = null!;
    internal TextBlock HostStatusTitle = null!;
    internal TextBlock HostStatusDescription = null!;
    internal TextBlock HostJourneyText = null!;
    internal Border QuickSupportPinCard = null!;
    internal TextBlock QuickSupportStatusBadgeText = null!;
    internal TextBlock QuickSupportPinText = null!;
    internal Button CopyQuickSupportPinButton = null!;
    internal WpfTextBox QuickSupportRequesterNameBox = null!;
    internal Button UpdateQuickSupportNameButton = null!;
    internal ComboBox HostConnectionModeCombo = null!;
    internal Border HostInvitationReadyPanel = null!;
    internal TextBlock HostCodeExpiryText = null!;
    internal Button RenewInvitationButton = null!;
    internal Button CopyInvitationButton = null!;
    internal Expander HostInvitationDetailsExpander = null!;
    internal TextBlock HostPcNameText = null!;
    internal TextBlock HostLocatorLabel = null!;
    internal TextBlock HostLanText = null!;
    internal Button CopyLocatorButton = null!;
    internal TextBlock SessionCodeText = null!;
    internal Button CopyCodeButton = null!;
    internal Button StartWaitingButton = null!;
    internal ProgressBar WaitingProgress = null!;
    internal TextBlock RecentHistorySummaryText = null!;
    internal StackPanel HostConnectedView = null!;
    internal Border HostConnectedStatusCard = null!;
    internal Ellipse HostConnectedStatusDot = null!;
    internal TextBlock HostConnectedPeerText = null!;
    internal TextBlock HostConnectedPermissionText = null!;
    internal ProgressBar HostEndingProgress = null!;
    internal Button ReclaimControlButton = null!;
    internal Button HostEndSessionButton = null!;
    internal TextBlock HostSupporterNameText = null!;
    internal TextBlock HostConnectedAtText = null!;
    internal TextBlock HostDurationText = null!;
    internal TextBlock HostPrivacyNotice = null!;
    internal Grid PageAssist = null!;
    internal ScrollViewer OperatorSetupView = null!;
    internal Border OperatorConnectionProgressCard = null!;
    internal TextBlock OperatorConnectionProgressText = null!;
    internal ProgressBar OperatorConnectionProgressBar = null!;
    internal Border QuickSupportQueueCard = null!;
    internal Button RefreshQuickSupportQueueButton = null!;
    internal Border QuickSupportEmptyBorder = null!;
    internal TextBlock QuickSupportEmptyText = null!;
    internal ItemsControl QuickSupportRequestsList = null!;
    internal Border QuickSupportPinEntryBorder = null!;
    internal TextBlock SelectedQuickSupportTargetText = null!;
    internal TextBlock SelectedQuickSupportHintText = null!;
    internal WpfTextBox QuickSupportOperatorPinBox = null!;
    internal Button ConnectQuickSupportPinButton = null!;
    internal WpfTextBox OperatorInvitationBox = null!;
    internal Button PasteInvitationButton = null!;
    internal Border OperatorInvitationSummaryBorder = null!;
    internal TextBlock OperatorInvitationSummaryText = null!;
    internal WpfTextBox OperatorNameBox = null!;
    internal Expander OperatorAdvancedInputExpander = null!;
    internal ComboBox OperatorConnectionModeCombo = null!;
    internal TextBlock OperatorTargetLabel = null!;
    internal WpfTextBox OperatorAddressBox = null!;
    internal WpfTextBox OperatorCodeBox = null!;
    internal TextBlock OperatorValidationText = null!;
    internal Button ConnectOperatorButton = null!;
    internal WpfCheckBox OperatorViewCheck = null!;
    internal WpfCheckBox OperatorControlCheck = null!;
    internal Grid OperatorConnectedInlineHost = null!;
    internal Grid OperatorConnectedView = null!;
    internal Border OperatorTransferModeBadge = null!;
    internal TextBlock OperatorTransferModeText = null!;
    internal ComboBox RemoteMonitorCombo = null!;
    internal ComboBox RemoteScaleModeCombo = null!;
    internal Button RemoteFullScreenButton = null!;
    internal Button RemotePasteClipboardButton = null!;
    internal Button RemoteSendFileButton = null!;
    internal Button RemoteSpecialKeysButton = null!;
    internal ContextMenu RemoteSpecialKeysMenu = null!;
    internal TextBlock OperatorControlStatusText = null!;
    internal TextBlock OperatorInputStatusText = null!;
    internal TextBlock OperatorConnectionStatusText = null!;
    internal Button OperatorEndSessionButton = null!;
    internal Border RemoteScreenSurface = null!;
    internal ScrollViewer RemoteScreenScrollViewer = null!;
    internal Grid RemoteScreenViewport = null!;
    internal Grid RemoteScreenPlaceholder = null!;
    /// <summary>
    /// Fully qualified because System.Drawing is also imported, and that namespace has its own
    /// Image type.
    /// </summary>
    internal System.Windows.Controls.Image RemoteScreenImage = null!;
    internal Canvas RemoteInputFeedbackCanvas = null!;
    /// <summary>
    /// A TextBox used as the keyboard target for the remote screen. Its key, focus and text events
    /// are wired in BuildOperatorConnectedView.
    /// </summary>
    internal WpfTextBox RemoteKeyboardSink = null!;
    internal Border OperatorEndingOverlay = null!;
    internal TextBlock OperatorEndingText = null!;
    internal TextBlock OperatorEndingSubtext = null!;
    internal ScrollViewer PageHistory = null!;
    internal DataGrid HistoryGrid = null!;
    internal TextBlock HistoryEmptyText = null!;
    internal ScrollViewer PageSettings = null!;
    internal TextBlock SettingsVersionText = null!;
    internal TextBlock SettingsUpdateStatusText = null!;
    internal Button CheckUpdateButton = null!;
    internal TextBlock SettingsHostNameText = null!;
    internal TextBlock SettingsExecutablePathText = null!;
    internal WpfCheckBox StartWithWindowsCheck = null!;
    internal WpfCheckBox StartHostAfterLoginCheck = null!;
    internal ComboBox StartupHostConnectionModeCombo = null!;
    internal WpfCheckBox StartMinimizedCheck = null!;
    internal TextBlock StartupSettingsStatusText = null!;
    internal TextBlock StartupSettingsPathText = null!;
    internal Button SaveStartupSettingsButton = null!;
    internal ScrollViewer PageHelp = null!;
    internal Grid RemoteFullScreenOverlay = null!;
    internal Grid RemoteFullScreenHost = null!;
    internal Grid ApprovalOverlay = null!;
    /// <summary>
    /// A Run inline rather than a TextBlock, so only the requester part of the line is held here.
    /// BuildApprovalOverlay places it inside a TextBlock.
    /// </summary>
    internal Run ApprovalRequesterText = null!;
    internal TextBlock ApprovalDeviceText = null!;
    internal TextBlock ApprovalFingerprintText = null!;
    internal WpfCheckBox ApprovalViewCheck = null!;
    internal WpfCheckBox ApprovalControlCheck = null!;
    internal Border ToastBorder = null!;
    internal TextBlock ToastText = null!;

    /// <summary>
    /// Hand-written replacement for the XAML-generated method of the same name. It must run before
    /// any control field is used. Window events are subscribed first; the navigation column is
    /// Auto-width and the content column takes the remaining star width. Children added to the same
    /// grid cells later are drawn on top. So the full-screen overlay, then the approval overlay,
    /// then the toast cover the pages in that stacking order, and the toast stays visible even over
    /// an open approval dialog. The overlay and toast start collapsed, and Content is set last, to
    /// the finished root grid.
    /// </summary>
    private void InitializeComponent()
    {
        Loaded += Window_Loaded;
        Closing += Window_Closing;
        Deactivated += Window_Deactivated;
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewKeyUp += Window_PreviewKeyUp;

        NavigationColumn = new ColumnDefinition { Width = GridLength.Auto };
        RootLayoutGrid = new Grid();
        RootLayoutGrid.ColumnDefinitions.Add(NavigationColumn);
        RootLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition());

        NavigationPanel = BuildNavigationPanel();
        Grid.SetColumn(NavigationPanel, 0);
        RootLayoutGrid.Children.Add(NavigationPanel);

        var contentArea = BuildContentArea();
        Grid.SetColumn(contentArea, 1);
        RootLayoutGrid.Children.Add(contentArea);

        RemoteFullScreenHost = new Grid();
        RemoteFullScreenOverlay = new Grid { Visibility = Visibility.Collapsed };
        RemoteFullScreenOverlay.Children.Add(RemoteFullScreenHost);
        Grid.SetColumnSpan(RemoteFullScreenOverlay, 2);
        RootLayoutGrid.Children.Add(RemoteFullScreenOverlay);

        ApprovalOverlay = BuildApprovalOverlay();
        Grid.SetColumnSpan(ApprovalOverlay, 2);
        RootLayoutGrid.Children.Add(ApprovalOverlay);

        ToastText = new TextBlock();
        ToastBorder = new Border
        {
            Child = ToastText,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumnSpan(ToastBorder, 2);
        RootLayoutGrid.Children.Add(ToastBorder);

        Content = RootLayoutGrid;
    }

    /// <summary>
    /// Returns a vertical StackPanel, the StackPanel default orientation, with the children in
    /// argument order. No arguments give an empty panel. Passing an element that already has a
    /// visual parent makes WPF throw an InvalidOperationException when it is added.
    /// </summary>
    private static StackPanel CreateStack(params UIElement[] children)
    {
        var panel = new StackPanel();
        // Insertion order is display order, top to bottom here, or left to right once CreateRow
        // turns the panel horizontal.
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Reuses CreateStack and only switches the orientation, so children run left to right.
    /// </summary>
    private static StackPanel CreateRow(params UIElement[] children)
    {
        var panel = CreateStack(children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }

    /// <summary>
    /// The connection-mode choices. Each tag is a SessionTransportKind name, which
    /// GetSelectedTransportKind parses and SelectConnectionMode matches; internet relay is first.
    /// </summary>
    private static ComboBox CreateConnectionModeCombo()
    {
        var comboBox = new ComboBox();
        // The tag is the enum member's name string produced by ToString, so renaming an enum
        // member changes the stored tag as well.
        comboBox.Items.Add(new ComboBoxItem { Tag = SessionTransportKind.InternetRelay.ToString(), Content = "인터넷 (중계 서버)" });
        comboBox.Items.Add(new ComboBoxItem { Tag = SessionTransportKind.Lan.ToString(), Content = "같은 네트워크 (LAN)" });
        // The default is selected here, before any caller attaches a SelectionChanged handler.
        // Building the combo therefore never triggers the host or operator selection handlers.
        comboBox.SelectedIndex = 0;
        return comboBox;
    }

    /// <summary>
    /// Lays the sidebar out as a DockPanel: the version badge on top, the app info card on the
    /// bottom, and the six navigation buttons in between.
    /// </summary>
    private Border BuildNavigationPanel()
    {
        SidebarVersionBadgeText = new TextBlock();

        // Navigation_Click shows the page named by the button's Tag.
        NavReceive = new Button { Tag = "Receive", Content = "지원받기" };
        // All six buttons share Navigation_Click, so adding a page needs only a new Tag value here
        // plus a matching case in that handler.
        NavReceive.Click += Navigation_Click;
        NavManaged = new Button { Tag = "Managed", Content = "관리 장치" };
        NavManaged.Click += Navigation_Click;
        NavAssist = new Button { Tag = "Assist", Content = "지원하기" };
        NavAssist.Click += Navigation_Click;
        NavHistory = new Button { Tag = "History", Content = "기록" };
        NavHistory.Click += Navigation_Click;
        NavSettings = new Button { Tag = "Settings", Content = "설정" };
        NavSettings.Click += Navigation_Click;
        NavHelp = new Button { Tag = "Help", Content = "도움말" };
        NavHelp.Click += Navigation_Click;

        // Three footer lines stacked inside SidebarAppInfoCard. They start empty.
        SidebarFooterVersionText = new TextBlock();
        SidebarFooterFeaturesText = new TextBlock();
        SidebarFooterHostText = new TextBlock();
        SidebarAppInfoCard = new Border
        {
            Child = CreateStack(SidebarFooterVersionText, SidebarFooterFeaturesText, SidebarFooterHostText)
        };

        var navigationContent = new DockPanel();
        // SetDock must be applied to each docked child, but DockPanel arranges children in
        // insertion order, so the badge and card are added before the button stack.
        DockPanel.SetDock(SidebarVersionBadgeText, Dock.Top);
        navigationContent.Children.Add(SidebarVersionBadgeText);
        DockPanel.SetDock(SidebarAppInfoCard, Dock.Bottom);
        navigationContent.Children.Add(SidebarAppInfoCard);
        // Added last on purpose: DockPanel's LastChildFill defaults to true, so this stack fills
        // whatever space the top badge and bottom card leave. If it were added earlier, it would
        // be docked to the left instead.
        navigationContent.Children.Add(CreateStack(NavReceive, NavManaged, NavAssist, NavHistory, NavSettings, NavHelp));

        return new Border { Child = navigationContent };
    }

    /// <summary>
    /// Two rows: an Auto-height row for the session banner and a star row for the page host. The
    /// banner starts collapsed, so its row takes no height until it is shown.
    /// </summary>
    private Grid BuildContentArea()
    {
        GlobalSessionText = new TextBlock();
        GlobalEndSessionButton = new Button();
        // The banner's end button has its own handler, separate from the host and operator end
        // buttons built later.
        GlobalEndSessionButton.Click += GlobalEndSession_Click;
        GlobalSessionBanner = new Border
        {
            Child = CreateRow(GlobalSessionText, GlobalEndSessionButton),
            Visibility = Visibility.Collapsed
        };

        // Of the six pages, only PageReceive is left visible. ManagedDevices and the other four
        // are collapsed, so Receive is the page shown at startup.
        ManagedDevices = new RemoteSupport.App.Views.ManagedDevicesView { Visibility = Visibility.Collapsed };
        PageReceive = BuildReceivePage();
        PageAssist = BuildAssistPage();
        PageAssist.Visibility = Visibility.Collapsed;
        PageHistory = BuildHistoryPage();
        PageHistory.Visibility = Visibility.Collapsed;
        PageSettings = BuildSettingsPage();
        PageSettings.Visibility = Visibility.Collapsed;
        // The help page is static text with no handlers. It only needs to be made visible.
        PageHelp = new ScrollViewer
        {
            Visibility = Visibility.Collapsed,
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "지원받기: 연결 대기를 시작한 뒤 표시된 ID와 일회용 코드, 또는 6자리 번호를 지원자에게 알려 주세요. 연결 요청은 승인해야 시작됩니다.\n\n" +
                    "지원하기: 받은 초대 정보를 붙여넣거나 상대방의 6자리 번호를 입력해 연결합니다.\n\n" +
                    "관리 장치: 관리 서버에 등록된 PC를 확인하고 연결하거나 이 PC를 등록합니다.\n\n" +
                    "설정: Windows 로그인 시 자동 실행과 업데이트를 확인합니다."
            }
        };

        // All six pages sit in the same grid cell, so switching pages means changing their
        // Visibility. If two pages were visible at once, the later child would draw over the
        // earlier one.
        var pageHost = new Grid();
        pageHost.Children.Add(ManagedDevices);
        pageHost.Children.Add(PageReceive);
        pageHost.Children.Add(PageAssist);
        pageHost.Children.Add(PageHistory);
        pageHost.Children.Add(PageSettings);
        pageHost.Children.Add(PageHelp);

        var contentArea = new Grid();
        contentArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentArea.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(GlobalSessionBanner, 0);
        contentArea.Children.Add(GlobalSessionBanner);
        Grid.SetRow(pageHost, 1);
        contentArea.Children.Add(pageHost);
        return contentArea;
    }

    /// <summary>
    /// Builds two stacked views: ReceiveReadyView for setup and waiting, and HostConnectedView for
    /// an active session. Neither is collapsed here, so both appear in the same vertical stack
    /// until their visibility is changed.
    /// </summary>
    private ScrollViewer BuildReceivePage()
    {
        HostStatusGlyph = new TextBlock();
        HostStatusIcon = new Border { Child = HostStatusGlyph };
        HostStatusTitle = new TextBlock();
        HostStatusDescription = new TextBlock();
        HostJourneyText = new TextBlock();

        QuickSupportStatusBadgeText = new TextBlock();
        QuickSupportPinText = new TextBlock();
        CopyQuickSupportPinButton = new Button { Content = "번호 복사" };
        // The copy buttons on this page each have their own handler: PIN, invitation, locator and
        // code.
        CopyQuickSupportPinButton.Click += CopyQuickSupportPin_Click;
        QuickSupportRequesterNameBox = new WpfTextBox();
        // KeyDown on the requester-name box goes to its own handler, separate from the update
        // button's Click.
        QuickSupportRequesterNameBox.KeyDown += QuickSupportRequesterNameBox_KeyDown;
        UpdateQuickSupportNameButton = new Button { Content = "이름 변경" };
        UpdateQuickSupportNameButton.Click += UpdateQuickSupportName_Click;
        // The quick-support card stacks the status badge, the PIN row and the requester-name row.
        QuickSupportPinCard = new Border
        {
            Child = CreateStack(
                QuickSupportStatusBadgeText,
                CreateRow(QuickSupportPinText, CopyQuickSupportPinButton),
                CreateRow(QuickSupportRequesterNameBox, UpdateQuickSupportNameButton))
        };

        // Gets relay preselected from CreateConnectionModeCombo. The handler is attached
        // afterwards, so it fires only on later user or programmatic changes.
        HostConnectionModeCombo = CreateConnectionModeCombo();
        HostConnectionModeCombo.SelectionChanged += HostConnectionModeCombo_SelectionChanged;

        HostCodeExpiryText = new TextBlock();
        RenewInvitationButton = new Button { Content = "새 코드 만들기" };
        RenewInvitationButton.Click += RenewInvitation_Click;
        CopyInvitationButton = new Button { Content = "주소·코드 한 번에 복사" };
        CopyInvitationButton.Click += CopyInvitation_Click;
        HostPcNameText = new TextBlock();
        HostLocatorLabel = new TextBlock();
        HostLanText = new TextBlock();
        CopyLocatorButton = new Button { Content = "주소 복사" };
        CopyLocatorButton.Click += CopyLocator_Click;
        SessionCodeText = new TextBlock();
        CopyCodeButton = new Button { Content = "코드 복사" };
        CopyCodeButton.Click += CopyCode_Click;
        // Expanders start collapsed (IsExpanded defaults to false), so the PC name, locator and
        // code rows stay hidden until the header is clicked.
        HostInvitationDetailsExpander = new Expander
        {
            Header = "연결 정보",
            Content = CreateStack(
                HostPcNameText,
                HostLocatorLabel,
                CreateRow(HostLanText, CopyLocatorButton),
                CreateRow(SessionCodeText, CopyCodeButton))
        };
        // The ready panel groups expiry text, the renew and copy actions, and the details
        // expander.
        HostInvitationReadyPanel = new Border
        {
            Child = CreateStack(
                HostCodeExpiryText,
                CreateRow(RenewInvitationButton, CopyInvitationButton),
                HostInvitationDetailsExpander)
        };

        StartWaitingButton = new Button { Content = "▶  연결 대기 시작" };
        StartWaitingButton.Click += StartWaiting_Click;
        // Kept as a local rather than a field, because nothing else needs a reference to this
        // button after its handler is attached.
        var openStartupSettingsButton = new Button { Content = "자동 실행 설정" };
        openStartupSettingsButton.Click += OpenStartupSettings_Click;
        WaitingProgress = new ProgressBar();
        RecentHistorySummaryText = new TextBlock();

        // The order of arguments is the order from top to bottom on the page.
        ReceiveReadyView = CreateStack(
            HostStatusIcon,
            HostStatusTitle,
            HostStatusDescription,
            HostJourneyText,
            QuickSupportPinCard,
            HostConnectionModeCombo,
            HostInvitationReadyPanel,
            CreateRow(StartWaitingButton, openStartupSettingsButton),
            WaitingProgress,
            RecentHistorySummaryText);

        // The connected card groups the status dot, peer and permission text, the ending progress
        // bar, and the reclaim and end buttons.
        HostConnectedStatusDot = new Ellipse();
        HostConnectedPeerText = new TextBlock();
        HostConnectedPermissionText = new TextBlock();
        HostEndingProgress = new ProgressBar();
        ReclaimControlButton = new Button { Content = "제어권 회수" };
        ReclaimControlButton.Click += ReclaimControl_Click;
        HostEndSessionButton = new Button { Content = "■  즉시 종료" };
        HostEndSessionButton.Click += EndHostSession_Click;
        HostConnectedStatusCard = new Border
        {
            Child = CreateStack(
                CreateRow(HostConnectedStatusDot, HostConnectedPeerText),
                HostConnectedPermissionText,
                HostEndingProgress,
                CreateRow(ReclaimControlButton, HostEndSessionButton))
        };
        HostSupporterNameText = new TextBlock();
        HostConnectedAtText = new TextBlock();
        HostDurationText = new TextBlock();
        HostPrivacyNotice = new TextBlock();

        HostConnectedView = CreateStack(
            HostConnectedStatusCard,
            HostSupporterNameText,
            HostConnectedAtText,
            HostDurationText,
            HostPrivacyNotice);

        // The ScrollViewer lets the combined stack scroll when it is taller than the window.
        return new ScrollViewer { Content = CreateStack(ReceiveReadyView, HostConnectedView) };
    }

    /// <summary>
    /// The Assist page overlays the setup ScrollViewer and the connected-session host in one grid
    /// cell. The quick-support queue, invitation entry and direct-entry expander all live in the
    /// setup view.
    /// </summary>
    private Grid BuildAssistPage()
    {
        OperatorConnectionProgressText = new TextBlock();
        OperatorConnectionProgressBar = new ProgressBar();
        OperatorConnectionProgressCard = new Border
        {
            Child = CreateStack(OperatorConnectionProgressText, OperatorConnectionProgressBar)
        };

        RefreshQuickSupportQueueButton = new Button { Content = "요청 새로 고침" };
        RefreshQuickSupportQueueButton.Click += RefreshQuickSupportQueue_Click;
        // Shown while the request list is empty. The text is fixed here; only the visibility of
        // its border needs changing.
        QuickSupportEmptyText = new TextBlock { Text = "대기 중인 빠른 지원 요청이 없습니다." };
        QuickSupportEmptyBorder = new Border { Child = QuickSupportEmptyText };

        // The template is built with FrameworkElementFactory, so a separate Button is generated
        // for each item in the list.
        var selectRequestButton = new FrameworkElementFactory(typeof(Button));
        // SelectQuickSupportRequest_Click reads the request from the button's Tag.
        selectRequestButton.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding());
        // Each generated button displays the item's DisplayTitle property. The binding is by name,
        // so a rename of that property would leave the button blank without a compile error.
        selectRequestButton.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(nameof(QuickSupportQueueItem.DisplayTitle)));
        // Attaching the handler on the factory wires it to every generated button, including
        // buttons for items added later.
        selectRequestButton.AddHandler(
            System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
            new RoutedEventHandler(SelectQuickSupportRequest_Click));
        // No ItemsSource is set here, so the list shows nothing until a collection is assigned.
        QuickSupportRequestsList = new ItemsControl
        {
            ItemTemplate = new DataTemplate { VisualTree = selectRequestButton }
        };

        SelectedQuickSupportTargetText = new TextBlock();
        SelectedQuickSupportHintText = new TextBlock();
        QuickSupportOperatorPinBox = new WpfTextBox();
        // Both the PIN box and the connect button have handlers, so connecting can be triggered
        // from the keyboard handler as well as by clicking.
        QuickSupportOperatorPinBox.KeyDown += QuickSupportOperatorPinBox_KeyDown;
        ConnectQuickSupportPinButton = new Button { Content = "▶  6자리 번호로 연결" };
        ConnectQuickSupportPinButton.Click += ConnectByQuickSupportPin_Click;
        QuickSupportPinEntryBorder = new Border
        {
            Child = CreateStack(
                SelectedQuickSupportTargetText,
                SelectedQuickSupportHintText,
                CreateRow(QuickSupportOperatorPinBox, ConnectQuickSupportPinButton))
        };

        QuickSupportQueueCard = new Border
        {
            Child = CreateStack(
                RefreshQuickSupportQueueButton,
                QuickSupportEmptyBorder,
                QuickSupportRequestsList,
                QuickSupportPinEntryBorder)
        };

        OperatorInvitationBox = new WpfTextBox();
        // TextChanged fires on every edit, including programmatic ones such as a paste through
        // PasteInvitation_Click that sets the text.
        OperatorInvitationBox.TextChanged += OperatorInvitationBox_TextChanged;
        PasteInvitationButton = new Button { Content = "붙여넣기" };
        PasteInvitationButton.Click += PasteInvitation_Click;
        OperatorInvitationSummaryText = new TextBlock();
        OperatorInvitationSummaryBorder = new Border { Child = OperatorInvitationSummaryText };
        OperatorNameBox = new WpfTextBox();
        // OperatorSetup_KeyDown is shared by the name, address and code boxes.
        OperatorNameBox.KeyDown += OperatorSetup_KeyDown;

        OperatorConnectionModeCombo = CreateConnectionModeCombo();
        OperatorConnectionModeCombo.SelectionChanged += OperatorConnectionModeCombo_SelectionChanged;
        OperatorTargetLabel = new TextBlock();
        OperatorAddressBox = new WpfTextBox();
        // The address and code boxes share the same pasting handler, so a full invitation pasted
        // into either box can be handled in one place.
        WpfDataObject.AddPastingHandler(OperatorAddressBox, OperatorInvitation_Pasting);
        OperatorAddressBox.KeyDown += OperatorSetup_KeyDown;
        OperatorCodeBox = new WpfTextBox();
        WpfDataObject.AddPastingHandler(OperatorCodeBox, OperatorInvitation_Pasting);
        OperatorCodeBox.KeyDown += OperatorSetup_KeyDown;
        OperatorAdvancedInputExpander = new Expander
        {
            Header = "직접 입력",
            Content = CreateStack(OperatorConnectionModeCombo, OperatorTargetLabel, OperatorAddressBox, OperatorCodeBox)
        };

        OperatorValidationText = new TextBlock();
        ConnectOperatorButton = new Button { Content = "연결 승인 요청" };
        ConnectOperatorButton.Click += ConnectOperator_Click;
        // Both permission boxes start checked, so by default a request asks for viewing and
        // control.
        OperatorViewCheck = new WpfCheckBox { Content = "화면 보기", IsChecked = true };
        OperatorControlCheck = new WpfCheckBox { Content = "원격 제어 요청", IsChecked = true };

        OperatorSetupView = new ScrollViewer
        {
            Content = CreateStack(
                OperatorConnectionProgressCard,
                QuickSupportQueueCard,
                CreateRow(OperatorInvitationBox, PasteInvitationButton),
                OperatorInvitationSummaryBorder,
                OperatorNameBox,
                OperatorAdvancedInputExpander,
                OperatorValidationText,
                ConnectOperatorButton,
                CreateRow(OperatorViewCheck, OperatorControlCheck))
        };

        // The connected view is wrapped in its own grid rather than added to the page directly. It
        // is added after the setup view, so it draws on top when both are visible.
        OperatorConnectedView = BuildOperatorConnectedView();
        OperatorConnectedInlineHost = new Grid();
        OperatorConnectedInlineHost.Children.Add(OperatorConnectedView);

        var page = new Grid();
        page.Children.Add(OperatorSetupView);
        page.Children.Add(OperatorConnectedInlineHost);
        return page;
    }

    /// <summary>
    /// Builds the toolbar row above the remote screen surface, plus an ending overlay that spans
    /// both rows.
    /// </summary>
    private Grid BuildOperatorConnectedView()
    {
        OperatorTransferModeText = new TextBlock();
        OperatorTransferModeBadge = new Border { Child = OperatorTransferModeText };
        RemoteMonitorCombo = new ComboBox();
        RemoteMonitorCombo.SelectionChanged += RemoteMonitorCombo_SelectionChanged;
        // Index order Fit, Actual, 150 %, 200 %; the tags are read by the selection handler.
        RemoteScaleModeCombo = new ComboBox();
        // The combo ends up with four items but no SelectedIndex, so it starts with no selection
        // (index −1). The handler is attached after the items are added, so filling the combo
        // raises no selection event.
        foreach (var (tag, label) in new[] { ("Fit", "화면 맞춤"), ("Actual", "실제 크기"), ("Zoom150", "150%"), ("Zoom200", "200%") })
        {
            RemoteScaleModeCombo.Items.Add(new ComboBoxItem { Tag = tag, Content = label });
        }
        RemoteScaleModeCombo.SelectionChanged += RemoteScaleModeCombo_SelectionChanged;
        RemoteFullScreenButton = new Button { Content = "⛶  전체 화면" };
        RemoteFullScreenButton.Click += RemoteFullScreen_Click;
        RemotePasteClipboardButton = new Button { Content = "내 클립보드 붙여넣기" };
        RemotePasteClipboardButton.Click += RemotePasteClipboard_Click;
        RemoteSendFileButton = new Button { Content = "📁 파일 전송" };
        RemoteSendFileButton.Click += RemoteSendFile_Click;
        RemoteSpecialKeysButton = new Button { Content = "특수 키" };
        RemoteSpecialKeysButton.Click += RemoteSpecialKeys_Click;

        // The menu items are built from a tag and header table, so adding an action means adding a
        // tuple and handling its tag.
        RemoteSpecialKeysMenu = new ContextMenu();
        // Five special-key entries share one click handler, which reads the action from the tag.
        foreach (var (tag, header) in new[]
                 {
                     ("RefreshScreen", "화면 새로고침"),
                     ("AltTab", "창 전환 (Alt + Tab)"),
                     ("TaskManager", "작업 관리자 (Ctrl + Shift + Esc)"),
                     ("WindowsKey", "시작 메뉴 (Win)"),
                     ("RemoteCopy", "원격 복사 (Ctrl + C)")
                 })
        {
            var specialKeyItem = new WpfMenuItem { Tag = tag, Header = header };
            specialKeyItem.Click += RemoteSpecialKeyMenuItem_Click;
            RemoteSpecialKeysMenu.Items.Add(specialKeyItem);
        }
        // Assigning ContextMenu also lets right-click open the menu, in addition to whatever
        // RemoteSpecialKeys_Click does on left-click.
        RemoteSpecialKeysButton.ContextMenu = RemoteSpecialKeysMenu;

        OperatorControlStatusText = new TextBlock();
        OperatorInputStatusText = new TextBlock();
        OperatorConnectionStatusText = new TextBlock();
        OperatorEndSessionButton = new Button { Content = "■  연결 종료" };
        OperatorEndSessionButton.Click += EndOperatorSession_Click;

        // One horizontal row of eleven controls: the mode badge, two combos, four action buttons,
        // three status texts and the end button.
        var toolbar = CreateRow(
            OperatorTransferModeBadge,
            RemoteMonitorCombo,
            RemoteScaleModeCombo,
            RemoteFullScreenButton,
            RemotePasteClipboardButton,
            RemoteSendFileButton,
            RemoteSpecialKeysButton,
            OperatorControlStatusText,
            OperatorInputStatusText,
            OperatorConnectionStatusText,
            OperatorEndSessionButton);

        RemoteScreenPlaceholder = new Grid();
        RemoteScreenImage = new System.Windows.Controls.Image();
        // The Preview (tunnelling) mouse events reach the image before any bubbling handlers. All
        // four input handlers hang off the image, not the viewport.
        RemoteScreenImage.PreviewMouseMove += RemoteScreen_MouseMove;
        RemoteScreenImage.PreviewMouseDown += RemoteScreen_MouseDown;
        RemoteScreenImage.PreviewMouseUp += RemoteScreen_MouseUp;
        RemoteScreenImage.PreviewMouseWheel += RemoteScreen_MouseWheel;
        // The canvas is added last, so it draws over the image. IsHitTestVisible false lets mouse
        // input pass through it to the image below. Without that, the canvas would swallow the
        // clicks and moves the image handlers rely on.
        RemoteInputFeedbackCanvas = new Canvas { IsHitTestVisible = false };
        // Placeholder, image and feedback canvas share one grid cell and stack in the order they
        // are added.
        RemoteScreenViewport = new Grid();
        RemoteScreenViewport.Children.Add(RemoteScreenPlaceholder);
        RemoteScreenViewport.Children.Add(RemoteScreenImage);
        RemoteScreenViewport.Children.Add(RemoteInputFeedbackCanvas);

        RemoteScreenScrollViewer = new ScrollViewer { Content = RemoteScreenViewport };
        // SizeChanged fires whenever layout changes the viewer's size, for example when the window
        // is resized or the toolbar row changes height.
        RemoteScreenScrollViewer.SizeChanged += RemoteScreenScrollViewer_SizeChanged;

        // Added to surfaceContent before the scroll viewer, so it sits beneath the screen in
        // z-order. It can still take keyboard focus while it is covered.
        RemoteKeyboardSink = new WpfTextBox();
        RemoteKeyboardSink.PreviewKeyDown += RemoteKeyboard_KeyDown;
        RemoteKeyboardSink.PreviewKeyUp += RemoteKeyboard_KeyUp;
        RemoteKeyboardSink.GotKeyboardFocus += RemoteKeyboard_GotKeyboardFocus;
        RemoteKeyboardSink.LostKeyboardFocus += RemoteKeyboard_LostKeyboardFocus;
        // TextChanged is hooked as well as the key events, so text that reaches the box without a
        // matching key event still raises a handler.
        RemoteKeyboardSink.TextChanged += RemoteKeyboard_TextChanged;

        var surfaceContent = new Grid();
        surfaceContent.Children.Add(RemoteKeyboardSink);
        surfaceContent.Children.Add(RemoteScreenScrollViewer);
        // AllowDrop is required for WPF to raise drag and drop events on the border. Without it,
        // PreviewDragOver and Drop never fire.
        RemoteScreenSurface = new Border { Child = surfaceContent, AllowDrop = true };
        RemoteScreenSurface.PreviewDragOver += RemoteScreenSurface_PreviewDragOver;
        RemoteScreenSurface.Drop += RemoteScreenSurface_Drop;

        OperatorEndingText = new TextBlock();
        OperatorEndingSubtext = new TextBlock();
        // The ending overlay starts collapsed.
        OperatorEndingOverlay = new Border
        {
            Child = CreateStack(OperatorEndingText, OperatorEndingSubtext),
            Visibility = Visibility.Collapsed
        };

        var view = new Grid();
        view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        view.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(toolbar, 0);
        view.Children.Add(toolbar);
        Grid.SetRow(RemoteScreenSurface, 1);
        view.Children.Add(RemoteScreenSurface);
        // Spans both rows and is added last, so when shown it covers the toolbar as well as the
        // remote screen.
        Grid.SetRowSpan(OperatorEndingOverlay, 2);
        view.Children.Add(OperatorEndingOverlay);
        return view;
    }

    /// <summary>
    /// A read-only DataGrid with a fixed empty-state message below it. No ItemsSource is set here.
    /// </summary>
    private ScrollViewer BuildHistoryPage()
    {
        HistoryGrid = new DataGrid { IsReadOnly = true };
        HistoryEmptyText = new TextBlock { Text = "아직 연결 기록이 없습니다. 기록은 프로그램이 실행되는 동안만 보관됩니다." };
        return new ScrollViewer { Content = CreateStack(HistoryGrid, HistoryEmptyText) };
    }

    /// <summary>
    /// Only StartWithWindowsCheck, CheckUpdateButton and SaveStartupSettingsButton get handlers.
    /// The login-start and minimized checks and the startup mode combo have no handlers attached
    /// here.
    /// </summary>
    private ScrollViewer BuildSettingsPage()
    {
        SettingsVersionText = new TextBlock();
        SettingsUpdateStatusText = new TextBlock();
        CheckUpdateButton = new Button { Content = "업데이트 확인" };
        CheckUpdateButton.Click += CheckUpdate_Click;
        SettingsHostNameText = new TextBlock();
        SettingsExecutablePathText = new TextBlock();
        StartWithWindowsCheck = new WpfCheckBox { Content = "Windows 로그인 시 자동 실행" };
        StartWithWindowsCheck.Click += StartWithWindowsCheck_Click;
        StartHostAfterLoginCheck = new WpfCheckBox { Content = "로그인 후 연결 대기 자동 시작" };
        // Unlike the host and operator combos, this one gets no SelectionChanged handler, so
        // changing it raises nothing here.
        StartupHostConnectionModeCombo = CreateConnectionModeCombo();
        StartMinimizedCheck = new WpfCheckBox { Content = "트레이로 최소화하여 시작" };
        StartupSettingsStatusText = new TextBlock();
        StartupSettingsPathText = new TextBlock();
        SaveStartupSettingsButton = new Button { Content = "설정 저장" };
        SaveStartupSettingsButton.Click += SaveStartupSettings_Click;

        return new ScrollViewer
        {
            Content = CreateStack(
                SettingsVersionText,
                SettingsUpdateStatusText,
                CheckUpdateButton,
                SettingsHostNameText,
                SettingsExecutablePathText,
                StartWithWindowsCheck,
                StartHostAfterLoginCheck,
                StartupHostConnectionModeCombo,
                StartMinimizedCheck,
                StartupSettingsStatusText,
                StartupSettingsPathText,
                SaveStartupSettingsButton)
        };
    }

    /// <summary>
    /// Builds a collapsed overlay holding a centred dialog. The close button and the reject button
    /// both use RejectRequest_Click, so dismissing the dialog is handled as a rejection.
    /// </summary>
    private Grid BuildApprovalOverlay()
    {
        var closeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right, Content = "✕" };
        closeButton.Click += RejectRequest_Click;

        ApprovalRequesterText = new Run();
        var requesterLine = new TextBlock();
        requesterLine.Inlines.Add(ApprovalRequesterText);
        ApprovalDeviceText = new TextBlock();
        ApprovalFingerprintText = new TextBlock();
        // Both permission boxes start unchecked (IsChecked defaults to false), unlike the
        // operator's request boxes, which start checked.
        ApprovalViewCheck = new WpfCheckBox { Content = "화면 보기 허용" };
        ApprovalControlCheck = new WpfCheckBox { Content = "원격 제어 허용" };

        var approveButton = new Button { Content = "승인" };
        approveButton.Click += ApproveRequest_Click;
        var rejectButton = new Button { Content = "거절" };
        rejectButton.Click += RejectRequest_Click;

        var dialog = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = CreateStack(
                closeButton,
                requesterLine,
                ApprovalDeviceText,
                ApprovalFingerprintText,
                ApprovalViewCheck,
                ApprovalControlCheck,
                CreateRow(approveButton, rejectButton))
        };

        // The overlay grid is added above the pages in InitializeComponent. When visible, it
        // covers the pages even outside the centred dialog.
        var overlay = new Grid { Visibility = Visibility.Collapsed };
        overlay.Children.Add(dialog);
        return overlay;
    }

/// <summary>
/// Shows a fixed toast message through ShowToast.
/// </summary>
private void ShowRemoteFrameDisplayFailedToast()
{
    ShowToast("수신한 화면 프레임을 표시하지 못했습니다.");
}

/// <summary>
/// Pairs a group of received frames with the tile batch prepared from them, so both can be released
/// together. It keeps the list reference it is given, not a copy.
/// </summary>
private sealed class ReadyIncrementalRenderItem : IDisposable
{
    public ReadyIncrementalRenderItem(List<ScreenFrameReceivedEventArgs> frames, PreparedIncrementalTileBatch preparedBatch)
    {
        Frames = frames;
        PreparedBatch = preparedBatch;
    }

    public List<ScreenFrameReceivedEventArgs> Frames { get; }

    public PreparedIncrementalTileBatch PreparedBatch { get; }

    /// <summary>
    /// Clears the tile payload of every frame, and marks each one accepted only when markAccepted
    /// is true. The finally block disposes the batch even if clearing a payload throws, though any
    /// frames after the failing one are then left uncleared.
    /// </summary>
    public void ReleaseAllPayloadsAndDispose(bool markAccepted)
    {
        try
        {
            foreach (var receivedFrame in Frames)
            {
                ClearTilePayload(receivedFrame.Frame);
                if (markAccepted)
                    receivedFrame.MarkAccepted();
            }
        }
        finally
        {
            PreparedBatch.Dispose();
        }
    }

    /// <summary>
    /// Disposes only the prepared batch and leaves the frames' payloads and accepted state
    /// untouched, unlike ReleaseAllPayloadsAndDispose.
    /// </summary>
    public void Dispose()
        => PreparedBatch.Dispose();
}

/// <summary>
/// Holds the winning tile list, the per-batch BGR24 tile offsets and the decoded JPEG atlases for
/// one incremental update. The nullable atlas slots let entries without an atlas stay null.
/// </summary>
private sealed class PreparedIncrementalTileBatch : IDisposable
{
    /// <summary>
    /// Stores the arrays by reference. hasCopyRects defaults to false when a caller leaves it out.
    /// </summary>
    public PreparedIncrementalTileBatch(
        IReadOnlyList<(int TileIndex, int BatchIndex, int TileOrdinal)> winningTiles,
        int[][] bgr24TileOffsets,
        PooledBgr24Atlas?[] decodedJpegAtlases,
        bool hasCopyRects = false)
    {
        WinningTiles = winningTiles;
        Bgr24TileOffsets = bgr24TileOffsets;
        DecodedJpegAtlases = decodedJpegAtlases;
        HasCopyRects = hasCopyRects;
    }

    public IReadOnlyList<(int TileIndex, int BatchIndex, int TileOrdinal)> WinningTiles { get; }

    public int[][] Bgr24TileOffsets { get; }

    public PooledBgr24Atlas?[] DecodedJpegAtlases { get; }

    public bool HasCopyRects { get; }

    /// <summary>
    /// Disposes each non-null atlas and then nulls its slot, so a second Dispose skips them all.
    /// ReadyIncrementalRenderItem can reach this through both of its release methods without
    /// disposing an atlas twice. Because the array is shared by reference, the caller also sees the
    /// emptied slots.
    /// </summary>
    public void Dispose()
    {
        for (var index = 0; index < DecodedJpegAtlases.Length; index++)
        {
            DecodedJpegAtlases[index]?.Dispose();
            DecodedJpegAtlases[index] = null;
        }
    }
}

private readonly partial record struct DecodedH264BatchResult(
    bool Succeeded,
    int LastDisplayableIndex,
    ScreenDirtyRect[]? MergedDirtyRects,
    int ModifiedTileCount);
}
