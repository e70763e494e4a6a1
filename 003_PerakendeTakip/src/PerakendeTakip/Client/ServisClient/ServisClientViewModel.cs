/*
 * Backs the service client screen: it holds the session, a fixed five-entry navigation list and
 * the loaded service records, and exposes text and flags for binding. Choosing a navigation item
 * copies its title and description into the content area and recomputes whether the records list
 * or the placeholder is shown. LoadServiceRecordsAsync fetches records from the center's base
 * address through ServiceRecordService and replaces the collection. It reports progress, the
 * record count or a failure in ServiceRecordsStatusText, and keeps IsServiceRecordsLoading true
 * while it runs.
 */
using PerakendeTakip.Client.Helpers;
using PerakendeTakip.Client.Models;
using PerakendeTakip.Client.Services;
using System.Collections.ObjectModel;

namespace PerakendeTakip.Client.ServisClient;

public sealed class ServisClientViewModel : ObservableObject
{
    private readonly ServiceRecordService _serviceRecordService;
    private ServisNavigationItem? _selectedNavigationItem;
    private bool _isServiceRecordsLoading;
    private string _currentContentTitle = string.Empty;
    private string _currentContentDescription = string.Empty;
    /// <summary>
    /// Shown until the first load; every load overwrites it.
    /// </summary>
    private string _serviceRecordsStatusText = "Servis kayitlari henuz yuklenmedi.";

    public ServisClientViewModel(ClientRuntimeSession session, ServiceRecordService serviceRecordService)
    {
        Session = session;
        _serviceRecordService = serviceRecordService;

        // Keys drive view selection. Only "records" switches to the list view, and every other key
        // shows the placeholder with its own title and description.
        NavigationItems = new ObservableCollection<ServisNavigationItem>
        {
            new() { Key = "home", Title = "Ana Sayfa", Description = "Servis client ana durum ozeti bu alanda yer alacak." },
            new() { Key = "records", Title = "Servis Kayitlari", Description = "Bu alan ileride servis kayit listesini gosterecek." },
            new() { Key = "new-service", Title = "Yeni Servis", Description = "Bu alan ileride yeni servis kaydi olusturma ekranini gosterecek." },
            new() { Key = "delivery", Title = "Cihaz Teslim", Description = "Bu alan ileride cihaz teslim ve kapanis islemlerini gosterecek." },
            new() { Key = "settings", Title = "Ayarlar", Description = "Bu alan ileride servis client ayarlari icin kullanilacak." },
        };

        ServiceRecords = new ObservableCollection<ServiceRecordListItemModel>();

        // Assigned through the property, not the field, so the home title and description are
        // filled and both view flags are raised before the window binds.
        SelectedNavigationItem = NavigationItems[0];
    }

    public ClientRuntimeSession Session { get; }

    public ObservableCollection<ServisNavigationItem> NavigationItems { get; }
    public ObservableCollection<ServiceRecordListItemModel> ServiceRecords { get; }

    public string HeaderTitle => "Servis Client";
    /// <summary>
    /// These summaries are computed from Session on each read and raise no change notification.
    /// </summary>
    public string CenterSummary => $"Merkez: {Session.CenterName}";
    public string CenterAddressSummary => $"Adres: {Session.CenterBaseUrl}";
    public string RequestSummary => $"Request Code: {Session.RequestCode}";
    public string RoleSummary => $"Rol: {Session.ApprovedRole}";
    public string StatusSummary => $"Durum: {Session.Status}";

    public string ServiceRecordsStatusText
    {
        get => _serviceRecordsStatusText;
        private set => SetProperty(ref _serviceRecordsStatusText, value);
    }

    public bool IsServiceRecordsLoading
    {
        get => _isServiceRecordsLoading;
        private set => SetProperty(ref _isServiceRecordsLoading, value);
    }

    /// <summary>
    /// Derived from the selected key with no backing field, which is why the SelectedNavigationItem
    /// setter raises change notifications for both flags.
    /// </summary>
    public bool IsRecordsView => SelectedNavigationItem?.Key == "records";
    public bool IsPlaceholderView => !IsRecordsView;

    public ServisNavigationItem? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            if (SetProperty(ref _selectedNavigationItem, value) && value is not null)
            {
                CurrentContentTitle = value.Title;
                CurrentContentDescription = value.Description;
                OnPropertyChanged(nameof(IsRecordsView));
                OnPropertyChanged(nameof(IsPlaceholderView));
            }
        }
    }

    public string CurrentContentTitle
    {
        get => _currentContentTitle;
        private set => SetProperty(ref _currentContentTitle, value);
    }

    public string CurrentContentDescription
    {
        get => _currentContentDescription;
        private set => SetProperty(ref _currentContentDescription, value);
    }

    public async Task LoadServiceRecordsAsync()
    {
        // A second call during a load returns at once instead of starting a parallel fetch into
        // the same collection.
        if (IsServiceRecordsLoading)
        {
            return;
        }

        try
        {
            IsServiceRecordsLoading = true;
            ServiceRecordsStatusText = "Servis kayitlari yukleniyor...";

            // CancellationToken.None means the fetch cannot be cancelled from here; it runs until
            // the service completes or throws.
            var items = await _serviceRecordService.GetAsync(Session.CenterBaseUrl, CancellationToken.None);

            // The collection is cleared only after the fetch succeeds, so a failed load leaves the
            // previous records on screen beside the error text.
            ServiceRecords.Clear();
            foreach (var item in items)
            {
                ServiceRecords.Add(item);
            }

            // Example: three items give "3 servis kaydi listelendi.", and none gives the not-found
            // text.
            ServiceRecordsStatusText = ServiceRecords.Count == 0
                ? "Servis kaydi bulunamadi."
                : $"{ServiceRecords.Count} servis kaydi listelendi.";
        }
        catch
        {
            // Every exception becomes this one generic message, and its details are not kept.
            ServiceRecordsStatusText = "Servis kayitlari alinamadi.";
        }
        finally
        {
            // Reset in finally, so a failed load does not block later loads through the guard
            // above.
            IsServiceRecordsLoading = false;
        }
    }
}
