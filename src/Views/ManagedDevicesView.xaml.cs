/*
 * Shows the device list that the management server supplies, together with the server's connection
 * state, and forwards connect, register, edit, delete and refresh requests to the host as events.
 * The host pushes data in through the public update methods. Each of those methods first moves
 * itself onto the UI thread and then changes the Devices collection. Collection changes keep a
 * per-device PropertyChanged subscription set up to date, rebuild the group filter options,
 * refresh the filtered DevicesView, and re-raise change notifications for every derived binding
 * property. Search text, group and status filters are read from the controls into fields, and
 * FilterDevice then applies them to each row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RemoteSupport.App.Models;

namespace RemoteSupport.App.Views
{
    /// <summary>
    /// 관리 서버에 등록된 장치 목록과 서버 상태를 표시하고 연결/등록/수정/삭제 요청을 전달하는 화면입니다.
    /// </summary>
    public partial class ManagedDevicesView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The brushes are frozen and static, so every instance of the view shares them and they
        /// cannot be modified. The getter switches below return them as-is, so no new brush is
        /// allocated on each state change.
        /// </summary>
        private static readonly Brush OnlineServerBrush = CreateFrozenBrush(16, 185, 129);
        private static readonly Brush DegradedServerBrush = CreateFrozenBrush(245, 158, 11);
        private static readonly Brush ConnectingServerBrush = CreateFrozenBrush(29, 99, 220);
        private static readonly Brush OfflineServerBrush = CreateFrozenBrush(239, 68, 68);
        private static readonly Brush UnconfiguredServerBrush = CreateFrozenBrush(148, 163, 184);

        /// <summary>
        /// Rebuilt from the current devices whenever the group set may have changed. The first
        /// entry has a null value, which means no group filter is applied.
        /// </summary>
        private readonly ObservableCollection<FilterOption<string?>> _groupFilters = [];
        private readonly ObservableCollection<FilterOption<ManagedDeviceStatus?>> _statusFilters = [];
        /// <summary>
        /// Holds each device whose PropertyChanged event this view is attached to.
        /// RefreshDeviceCollectionState compares this set with Devices so that a device is
        /// subscribed once and detached once it leaves the collection.
        /// </summary>
        private readonly HashSet<ManagedDevice> _subscribedDevices = [];
        private ManagedDevice? _selectedDevice;
        private ManagedControlServerState _controlServerState = ManagedControlServerState.Unconfigured;
        private string _controlServerDetail = "관리 서버 주소와 계정 설정이 필요합니다.";
        private string? _selectedGroup;
        private ManagedDeviceStatus? _selectedStatus;
        private string _searchText = string.Empty;
        /// <summary>
        /// True while RebuildGroupFilters is clearing and reselecting combo items. It stops
        /// FilterCombo_SelectionChanged from overwriting the saved filters with the temporary
        /// selections made along the way.
        /// </summary>
        private bool _isUpdatingFilters;
        /// <summary>
        /// Set by ReplaceDevices so that each Clear and Add notification skips the full refresh,
        /// which then runs once at the end.
        /// </summary>
        private bool _isBatchUpdatingDevices;
        private bool _canLaunchManagedSession;

        /// <summary>
        /// 화면에 표시하는 장치 목록입니다.
        /// 공개 갱신 메서드는 Dispatcher를 거쳐 UI 스레드에서 목록을 변경합니다.
        /// </summary>
        public ObservableCollection<ManagedDevice> Devices { get; } = [];

        /// <summary>
        /// DevicesView and its filter are set up before InitializeComponent, so they already exist
        /// when the XAML is loaded. RebuildGroupFilters needs GroupFilterCombo, so it can only fill
        /// the options after InitializeComponent. Setting SelectedIndex to 0 raises
        /// SelectionChanged, and that loads _selectedStatus and _selectedGroup from the combos.
        /// </summary>
        public ManagedDevicesView()
        {
            DevicesView = CollectionViewSource.GetDefaultView(Devices);
            DevicesView.Filter = FilterDevice;
            Devices.CollectionChanged += Devices_CollectionChanged;
            InitializeComponent();

            _statusFilters.Add(new FilterOption<ManagedDeviceStatus?>("모든 상태", null));
            _statusFilters.Add(new FilterOption<ManagedDeviceStatus?>("온라인", ManagedDeviceStatus.Online));
            _statusFilters.Add(new FilterOption<ManagedDeviceStatus?>("접속 중", ManagedDeviceStatus.Connected));
            _statusFilters.Add(new FilterOption<ManagedDeviceStatus?>("오프라인", ManagedDeviceStatus.Offline));

            GroupFilterCombo.ItemsSource = _groupFilters;
            StatusFilterCombo.ItemsSource = _statusFilters;
            RebuildGroupFilters();
            StatusFilterCombo.SelectedIndex = 0;
            UpdatePresentationState();
        }

        /// <summary>
        /// 검색어와 그룹·상태 필터가 적용된 장치 목록 뷰입니다.
        /// </summary>
        public ICollectionView DevicesView { get; }

        /// <summary>
        /// The setter compares by reference because ManagedDevice instances are swapped wholesale
        /// by ReplaceDevices and UpsertDevice. A new instance with the same Id therefore still
        /// counts as a change and re-raises every property that depends on the selection.
        /// </summary>
        public ManagedDevice? SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (ReferenceEquals(_selectedDevice, value))
                {
                    return;
                }

                _selectedDevice = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DeviceDetailVisibility));
                OnPropertyChanged(nameof(NoDeviceSelectedVisibility));
                OnPropertyChanged(nameof(CanConnectSelectedDevice));
                OnPropertyChanged(nameof(CanEditSelectedDevice));
                OnPropertyChanged(nameof(CanDeleteSelectedDevice));
            }
        }

        public ManagedControlServerState ControlServerState => _controlServerState;

        public bool IsManagementServerConfigured =>
            _controlServerState != ManagedControlServerState.Unconfigured;

        public bool CanUseManagementServer =>
            _controlServerState is ManagedControlServerState.Degraded or ManagedControlServerState.Online;

        /// <summary>
        /// The host sets this value. Changing it re-evaluates CanConnectSelectedDevice, because
        /// that property is one of its conditions.
        /// </summary>
        public bool CanLaunchManagedSession
        {
            get => _canLaunchManagedSession;
            set
            {
                if (_canLaunchManagedSession == value)
                {
                    return;
                }

                _canLaunchManagedSession = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanConnectSelectedDevice));
            }
        }

        public int TotalCount => Devices.Count;

        /// <summary>
        /// The three counts run over the whole Devices collection, not DevicesView. A device hidden
        /// by search or filters is still counted. For example, with 3 online devices and a search
        /// that shows only 1 of them, OnlineCount stays 3.
        /// </summary>
        public int OnlineCount => Devices.Count(device => device.Status == ManagedDeviceStatus.Online);

        public int ConnectedCount => Devices.Count(device => device.Status == ManagedDeviceStatus.Connected);

        public int OfflineCount => Devices.Count(device => device.Status == ManagedDeviceStatus.Offline);

        public string ControlServerStateText => _controlServerState switch
        {
            ManagedControlServerState.Connecting => "연결 확인 중",
            ManagedControlServerState.Online => "정상 연결",
            ManagedControlServerState.Degraded => "일부 기능 제한",
            ManagedControlServerState.Offline => "연결 끊김",
            _ => "설정되지 않음"
        };

        public Brush ControlServerStateBrush => _controlServerState switch
        {
            ManagedControlServerState.Online => OnlineServerBrush,
            ManagedControlServerState.Degraded => DegradedServerBrush,
            ManagedControlServerState.Connecting => ConnectingServerBrush,
            ManagedControlServerState.Offline => OfflineServerBrush,
            _ => UnconfiguredServerBrush
        };

        /// <summary>
        /// Freezing makes the brush read-only, which is what lets the static fields above be
        /// shared.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public string ControlServerDetail => _controlServerDetail;

        /// <summary>
        /// The empty-state panel is visible when no server is configured, even if Devices holds
        /// items. When a server is configured, the panel is visible when the filtered view shows
        /// nothing. For example, 5 devices with a search matching none of them gives Visible.
        /// </summary>
        public Visibility DeviceListEmptyVisibility =>
            IsManagementServerConfigured && !DevicesView.IsEmpty ? Visibility.Collapsed : Visibility.Visible;

        public Visibility ConfigureServerButtonVisibility =>
            IsManagementServerConfigured ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// This checks the unfiltered count, so the register shortcut appears only when the server
        /// truly has no devices. It stays hidden when filters are what empty the list.
        /// </summary>
        public Visibility RegisterEmptyButtonVisibility =>
            IsManagementServerConfigured && Devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility DeviceDetailVisibility =>
            SelectedDevice is null ? Visibility.Collapsed : Visibility.Visible;

        public Visibility NoDeviceSelectedVisibility =>
            SelectedDevice is null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// With a configured server, a Devices count of 0 selects the "no devices registered"
        /// title. Any other count means the filters hid every row, so the "no matching devices"
        /// title is used.
        /// </summary>
        public string EmptyStateTitle => IsManagementServerConfigured
            ? (Devices.Count == 0 ? "등록된 장치가 없습니다" : "조건에 맞는 장치가 없습니다")
            : "관리 서버가 설정되지 않았습니다";

        public string EmptyStateDescription => IsManagementServerConfigured
            ? (Devices.Count == 0
                ? "장치를 등록하면 온라인 상태와 접속 정책을 이 화면에서 확인할 수 있습니다."
                : "검색어나 그룹·상태 필터를 변경해 보세요.")
            : "관리형 접속을 사용하려면 먼저 관리 서버 주소와 운영자 계정을 설정해야 합니다. 현재 일회성 지원 기능에는 영향을 주지 않습니다.";

        /// <summary>
        /// Apart from the locally open case, a connection needs all three conditions: the host
        /// allows launching, the server is Online or Degraded, and the selected device reports
        /// IsConnectable. A null selection yields false.
        /// </summary>
        public bool CanConnectSelectedDevice
        {
            get
            {
                // 내 PC에서 현재 실행 중인 안전 세션은 장치 관리 서버 상태와 무관하게
                // 상태를 확인하거나 중단할 수 있어야 합니다.
                if (SelectedDevice?.IsLocallyOpen == true)
                {
                    return true;
                }

                return CanLaunchManagedSession
                       && CanUseManagementServer
                       && SelectedDevice?.IsConnectable == true;
            }
        }

        public bool CanEditSelectedDevice => CanUseManagementServer && SelectedDevice is not null;

        public bool CanDeleteSelectedDevice => CanUseManagementServer && SelectedDevice is not null;

        public bool RequestView => true;

        /// <summary>
        /// The value comes straight from the checkbox. Before InitializeComponent creates the
        /// checkbox, the getter returns false and the setter does nothing. RaiseConnectRequested
        /// passes this value along with every connect request.
        /// </summary>
        public bool RequestControl
        {
            get => RequestControlCheckBox?.IsChecked == true;
            set
            {
                if (RequestControlCheckBox is not null)
                {
                    RequestControlCheckBox.IsChecked = value;
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? RefreshRequested;
        public event EventHandler? RegisterDeviceRequested;
        public event EventHandler? ConfigureServerRequested;
        public event EventHandler<ManagedDeviceConnectRequestedEventArgs>? ConnectRequested;
        public event EventHandler<ManagedDeviceEditRequestedEventArgs>? EditRequested;
        public event EventHandler<ManagedDeviceDeleteRequestedEventArgs>? DeleteRequested;
        public event EventHandler? QuickSupportBannerClicked;

        /// <summary>
        /// The banner is hidden when the count is zero or less, or when the text is blank. For
        /// example, activeCount 2 with summaryText "  " collapses the banner instead of showing an
        /// empty strip.
        /// </summary>
        public void UpdateQuickSupportBanner(int activeCount, string? summaryText)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateQuickSupportBanner(activeCount, summaryText));
                return;
            }

            if (activeCount <= 0 || string.IsNullOrWhiteSpace(summaryText))
            {
                QuickSupportBannerBorder.Visibility = Visibility.Collapsed;
                return;
            }

            QuickSupportBannerText.Text = summaryText;
            QuickSupportBannerBorder.Visibility = Visibility.Visible;
        }

        private void QuickSupportBannerButton_Click(object sender, RoutedEventArgs e)
        {
            QuickSupportBannerClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 관리 서버에서 새로 읽은 목록으로 전체를 대체합니다.
        /// 이벤트를 초기화하지 않도록 기존 컬렉션 인스턴스를 유지하고 항목만 교체합니다.
        /// </summary>
        /// <param name="devices">서버의 최신 장치 목록.</param>
        /// <exception cref="ArgumentNullException"><paramref name="devices"/>가 null입니다.</exception>
        public void ReplaceDevices(IEnumerable<ManagedDevice> devices)
        {
            ArgumentNullException.ThrowIfNull(devices);
            // The input is copied into an array before marshalling. The caller's enumerable is
            // therefore enumerated once on the calling thread, and the UI-thread call works on
            // this fixed array.
            ManagedDevice[] snapshot = [.. devices];

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ReplaceDevices(snapshot));
                return;
            }

            // The previous selection is saved by Id rather than by reference, because the
            // refreshed list normally holds new instances for the same devices.
            string? previousSelectionId = SelectedDevice?.Id;

            // 대량 동기화 중에는 단일 Add/Remove마다 필터·그룹 DTO를 재계산하지 않습니다.
            // 모든 통지가 끝난 뒤 RefreshDeviceCollectionState에서 한 번만 갱신합니다.
            _isBatchUpdatingDevices = true;
            try
            {
                // The Reset and Add notifications from these calls reach Devices_CollectionChanged
                // but return early while the batch flag is set.
                Devices.Clear();
                foreach (ManagedDevice device in snapshot)
                {
                    Devices.Add(device);
                }
            }
            finally
            {
                _isBatchUpdatingDevices = false;
            }

            // The selection moves to the new instance with the same Id, or becomes null if the
            // server no longer lists it. This runs before RefreshDeviceCollectionState. By the
            // time that method detaches the old instances, SelectedDevice already points at a
            // current item, so its removal check does not clear the selection.
            SelectedDevice = previousSelectionId is null
                ? null
                : Devices.FirstOrDefault(device => string.Equals(device.Id, previousSelectionId, StringComparison.Ordinal));

            RefreshDeviceCollectionState();
        }

        public void UpsertDevice(ManagedDevice device)
        {
            ArgumentNullException.ThrowIfNull(device);

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpsertDevice(device));
                return;
            }

            // Devices are matched by Id with an ordinal comparison. An unknown Id is appended. A
            // known Id is replaced at the same position, which keeps the row order.
            ManagedDevice? existing = Devices.FirstOrDefault(item =>
                string.Equals(item.Id, device.Id, StringComparison.Ordinal));

            if (existing is null)
            {
                Devices.Add(device);
                return;
            }

            // The selection must be captured before the replacement. Assigning Devices[index]
            // triggers RefreshDeviceCollectionState, which sees the old instance gone and clears
            // SelectedDevice. The selection is then restored onto the new instance.
            bool wasSelected = ReferenceEquals(existing, SelectedDevice);
            int index = Devices.IndexOf(existing);
            Devices[index] = device;
            if (wasSelected)
            {
                SelectedDevice = device;
            }
        }

        public bool RemoveDevice(string deviceId)
        {
            // A null or whitespace Id throws before any marshalling. When called from another
            // thread, the UI-thread result is passed back to the caller.
            ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => RemoveDevice(deviceId));
            }

            ManagedDevice? existing = Devices.FirstOrDefault(item =>
                string.Equals(item.Id, deviceId, StringComparison.Ordinal));
            // Returns false when no device has that Id. In that case the collection is untouched
            // and no refresh runs.
            return existing is not null && Devices.Remove(existing);
        }

        public void SetControlServerState(
            ManagedControlServerState state,
            string? detail = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetControlServerState(state, detail));
                return;
            }

            _controlServerState = state;
            // A blank or null detail falls back to the fixed text for the state. Otherwise the
            // supplied text is trimmed. For example, Offline with null detail shows the
            // network-check message.
            _controlServerDetail = string.IsNullOrWhiteSpace(detail)
                ? GetDefaultServerDetail(state)
                : detail.Trim();
            UpdatePresentationState();
        }

        /// <summary>
        /// DevicesView.Refresh re-runs the filter. DevicesGrid.Items.Refresh rebuilds the row
        /// containers, so rows also pick up data changes that did not raise notifications.
        /// </summary>
        public void RefreshPresentation()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RefreshPresentation);
                return;
            }

            DevicesView.Refresh();
            DevicesGrid.Items.Refresh();
            UpdatePresentationState();
        }

        private static string GetDefaultServerDetail(ManagedControlServerState state) => state switch
        {
            ManagedControlServerState.Connecting => "서버 응답을 확인하고 있습니다.",
            ManagedControlServerState.Online => "장치 상태를 안전하게 동기화하고 있습니다.",
            ManagedControlServerState.Degraded => "접속 전에 서버 상태를 확인해 주세요.",
            ManagedControlServerState.Offline => "네트워크 또는 관리 서버 상태를 확인해 주세요.",
            _ => "관리 서버 주소와 계정 설정이 필요합니다."
        };

        /// <summary>
        /// Checks run in a fixed order: status, then group, then search text. The search matches
        /// when any of name, site, group or Id contains the text, ignoring case in the current
        /// culture. For example, the search "abc" keeps a device whose Id is "ABC-01" even if its
        /// name does not match.
        /// </summary>
        private bool FilterDevice(object item)
        {
            if (item is not ManagedDevice device)
            {
                return false;
            }

            if (_selectedStatus is not null && device.Status != _selectedStatus)
            {
                return false;
            }

            // The device's group name is trimmed before comparing. This matches
            // RebuildGroupFilters, which also builds its option values from trimmed names, so "
            // Sales" passes the "Sales" filter.
            if (!string.IsNullOrWhiteSpace(_selectedGroup)
                && !string.Equals(device.GroupName.Trim(), _selectedGroup, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(_searchText))
            {
                return true;
            }

            return Contains(device.Name, _searchText)
                   || Contains(device.SiteName, _searchText)
                   || Contains(device.GroupName, _searchText)
                   || Contains(device.Id, _searchText);
        }

        private static bool Contains(string value, string query) =>
            value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

        private void Devices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // ReplaceDevices가 묶음 처리 중에는 각 항목마다 드롭다운 아이템과
            // 카드 수 등을 재계산하지 않습니다.
            if (_isBatchUpdatingDevices)
            {
                return;
            }

            RefreshDeviceCollectionState();
        }

        /// <summary>
        /// Reconciles subscriptions with the current collection. Devices that are no longer present
        /// are detached, and the selection is cleared if it was one of them. Newly present devices
        /// are attached. The method then rebuilds the group options, re-filters, and re-raises the
        /// derived properties.
        /// </summary>
        private void RefreshDeviceCollectionState()
        {
            var currentDevices = Devices.ToHashSet();
            // ToArray takes a copy first, because removing from _subscribedDevices while
            // enumerating it directly would throw.
            foreach (ManagedDevice device in _subscribedDevices.Where(device => !currentDevices.Contains(device)).ToArray())
            {
                device.PropertyChanged -= Device_PropertyChanged;
                _subscribedDevices.Remove(device);
                if (ReferenceEquals(device, SelectedDevice))
                {
                    SelectedDevice = null;
                }
            }

            foreach (ManagedDevice device in Devices.Where(device => !_subscribedDevices.Contains(device)))
            {
                device.PropertyChanged += Device_PropertyChanged;
                _subscribedDevices.Add(device);
            }

            RebuildGroupFilters();
            DevicesView.Refresh();
            UpdatePresentationState();
        }

        /// <summary>
        /// Device objects may raise PropertyChanged off the UI thread. The handler queues itself
        /// with BeginInvoke, so the raising thread does not wait for the UI thread.
        /// </summary>
        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Device_PropertyChanged(sender, e)));
                return;
            }

            // Only a group name change can alter the set of group options. Every other property
            // still needs a re-filter and a count update, because status or searchable text may
            // have changed.
            if (e.PropertyName == nameof(ManagedDevice.GroupName))
            {
                RebuildGroupFilters();
            }

            DevicesView.Refresh();
            UpdatePresentationState();
        }

        /// <summary>
        /// GroupFilterCombo is null until InitializeComponent has run, and the rebuild is skipped
        /// during that window.
        /// </summary>
        private void RebuildGroupFilters()
        {
            if (GroupFilterCombo is null)
            {
                return;
            }

            _isUpdatingFilters = true;
            string? selected = _selectedGroup;
            _groupFilters.Clear();
            _groupFilters.Add(new FilterOption<string?>("모든 그룹", null));
            // Names are trimmed, blanks are dropped, and duplicates that differ only by case are
            // merged, keeping the first one seen. The rest are then sorted. For example, " Sales",
            // "sales" and "HR" become the options "모든 그룹", "HR" and "Sales".
            foreach (string group in Devices
                         .Select(device => device.GroupName.Trim())
                         .Where(group => group.Length > 0)
                         .Distinct(StringComparer.CurrentCultureIgnoreCase)
                         .OrderBy(group => group, StringComparer.CurrentCultureIgnoreCase))
            {
                _groupFilters.Add(new FilterOption<string?>(group, group));
            }

            // The previous choice is looked up case-insensitively among the new options. If that
            // group no longer exists, the combo falls back to the "all groups" entry.
            FilterOption<string?>? selectedOption = _groupFilters.FirstOrDefault(option =>
                string.Equals(option.Value, selected, StringComparison.CurrentCultureIgnoreCase));
            GroupFilterCombo.SelectedItem = selectedOption ?? _groupFilters[0];
            // _selectedGroup is reloaded from the combo, so it takes the casing of the surviving
            // option, or null after the fallback.
            _selectedGroup = GroupFilterCombo.SelectedItem is FilterOption<string?> selectedOptionValue
                ? selectedOptionValue.Value
                : null;
            _isUpdatingFilters = false;
        }

        /// <summary>
        /// Raises a change for every property derived from the devices, the filters or the server
        /// state. A new derived property must be added here, or its binding will not update.
        /// </summary>
        private void UpdatePresentationState()
        {
            OnPropertyChanged(nameof(ControlServerState));
            OnPropertyChanged(nameof(IsManagementServerConfigured));
            OnPropertyChanged(nameof(CanUseManagementServer));
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(OnlineCount));
            OnPropertyChanged(nameof(ConnectedCount));
            OnPropertyChanged(nameof(OfflineCount));
            OnPropertyChanged(nameof(ControlServerStateText));
            OnPropertyChanged(nameof(ControlServerStateBrush));
            OnPropertyChanged(nameof(ControlServerDetail));
            OnPropertyChanged(nameof(DeviceListEmptyVisibility));
            OnPropertyChanged(nameof(ConfigureServerButtonVisibility));
            OnPropertyChanged(nameof(RegisterEmptyButtonVisibility));
            OnPropertyChanged(nameof(EmptyStateTitle));
            OnPropertyChanged(nameof(EmptyStateDescription));
            OnPropertyChanged(nameof(CanConnectSelectedDevice));
            OnPropertyChanged(nameof(CanEditSelectedDevice));
            OnPropertyChanged(nameof(CanDeleteSelectedDevice));
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering uses the trimmed text, while the placeholder checks the raw text. Typing
            // only spaces therefore hides the placeholder but does not filter any rows.
            _searchText = SearchBox.Text.Trim();
            if (SearchPlaceholder is not null)
            {
                SearchPlaceholder.Visibility = SearchBox.Text.Length == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            DevicesView.Refresh();
            UpdatePresentationState();
        }

        /// <summary>
        /// Both combos share this handler. It always reads both selections, so the order in which
        /// they change does not matter.
        /// </summary>
        private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingFilters)
            {
                return;
            }

            _selectedGroup = (GroupFilterCombo.SelectedItem as FilterOption<string?>)?.Value;
            _selectedStatus = (StatusFilterCombo.SelectedItem as FilterOption<ManagedDeviceStatus?>)?.Value;
            DevicesView.Refresh();
            UpdatePresentationState();
        }

        private void PermissionCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // 읽기 전용 보기는 요청에 관계없이 항상 포함하므로
            // 화면에는 핵심 요청인 제어 권한에 따른 상태만 표시합니다.
            OnPropertyChanged(nameof(CanConnectSelectedDevice));
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            RegisterDeviceRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ConfigureServerButton_Click(object sender, RoutedEventArgs e)
        {
            ConfigureServerRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each row button carries its device in Tag. The device is selected both here and in the
        /// grid before the request is raised, so the detail pane matches the row that was clicked.
        /// </summary>
        private void RowConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: ManagedDevice device })
            {
                SelectedDevice = device;
                DevicesGrid.SelectedItem = device;
                RaiseConnectRequested(device);
            }
        }

        private void SelectedConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice is null)
            {
                return;
            }

            RaiseConnectRequested(SelectedDevice);
        }

        private void SelectedDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The permission is rechecked at click time rather than relying only on the button's
            // enabled binding.
            if (!CanDeleteSelectedDevice || SelectedDevice is null)
            {
                return;
            }

            DeleteRequested?.Invoke(this, new ManagedDeviceDeleteRequestedEventArgs(SelectedDevice));
        }

        private void SelectedEditButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEditSelectedDevice || SelectedDevice is null)
            {
                return;
            }

            EditRequested?.Invoke(this, new ManagedDeviceEditRequestedEventArgs(SelectedDevice));
        }

        /// <summary>
        /// The edit item's enabled state is set each time the menu opens, so it reflects the
        /// current selection and server state.
        /// </summary>
        private void DevicesGridContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (ContextEditDeviceMenuItem is not null)
            {
                ContextEditDeviceMenuItem.IsEnabled = CanEditSelectedDevice;
            }
        }

        private void DevicesGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Marking the key as handled keeps the grid from acting on F2 itself, such as starting
            // a cell edit. F2 is then used only for the edit request.
            if (e.Key == System.Windows.Input.Key.F2 && CanEditSelectedDevice && SelectedDevice is not null)
            {
                e.Handled = true;
                EditRequested?.Invoke(this, new ManagedDeviceEditRequestedEventArgs(SelectedDevice));
            }
        }

        /// <summary>
        /// Unlike RefreshPresentation, this also rebuilds the group options. Call it when group
        /// names may have changed without a collection change.
        /// </summary>
        public void NotifyDeviceMetadataUpdated()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(NotifyDeviceMetadataUpdated);
                return;
            }

            RebuildGroupFilters();
            DevicesView.Refresh();
            DevicesGrid.Items.Refresh();
            UpdatePresentationState();
        }

        private void RaiseConnectRequested(ManagedDevice device)
        {
            // 내 PC에서 현재 열린 세션 상태는 서버 상태와 무관하게 확인할 수 있어야 합니다.
            if (!device.IsLocallyOpen
                && !(CanLaunchManagedSession && CanUseManagementServer && device.IsConnectable))
            {
                return;
            }

            ConnectRequested?.Invoke(
                this,
                new ManagedDeviceConnectRequestedEventArgs(device, RequestView, RequestControl));
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The record gives each combo item a display label and the filter value that the selection
        /// handler reads back.
        /// </summary>
        private sealed record FilterOption<T>(string Label, T Value);
    }
}
