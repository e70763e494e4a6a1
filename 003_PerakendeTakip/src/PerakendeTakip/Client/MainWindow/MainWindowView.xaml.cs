/*
 * Hosts the client's start window. It builds the view model with its discovery, request, polling,
 * session-store and pairing-resolve services, binds it as DataContext, and passes Loaded and
 * button clicks to the view model's async methods. When the view model raises RoleApproved, the
 * window opens the window for that role, makes it the application's main window and closes itself.
 * Closing unhooks the handlers and stops the view model's background work.
 */
using System;
using System.Windows;
using PerakendeTakip.Client.Models;
using PerakendeTakip.Client.Services;
using PerakendeTakip.Client.ServisClient;
using PerakendeTakip.Client.SatisClient;

namespace PerakendeTakip.Client.MainWindow;

public partial class MainWindowView : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindowView()
    {
        InitializeComponent();
        _viewModel = new MainWindowViewModel(
            new CenterDiscoveryService(),
            new ClientRequestService(),
            new ClientRequestPollingService(),
            new ClientSessionStore(),
            new PairingRegistryResolveService());
        DataContext = _viewModel;
        _viewModel.RoleApproved += OnRoleApproved;

        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.RestoreOrAutoDiscoverAsync();
    }

    private async void ScanButton_OnClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.ScanAsync();
    }

    private async void ConnectButton_OnClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.ConnectSelectedCenterAsync();
    }

    private async void PairingConnectButton_OnClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.ConnectWithPairingCodeAsync();
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Every close, including the Close() in OnRoleApproved, runs this cleanup once. The
        // handler removes itself first so it cannot run a second time.
        Closing -= OnClosing;
        _viewModel.RoleApproved -= OnRoleApproved;
        _viewModel.StopAllBackgroundWork();
    }

    private void OnRoleApproved(ClientRuntimeSession session)
    {
        // Only "Servis" and "Satis" are accepted. Any other role throws before a window is
        // created, so this window stays open.
        Window nextWindow = session.ApprovedRole switch
        {
            "Servis" => new ServisClientWindow(session),
            "Satis" => new SatisClientWindow(session),
            _ => throw new InvalidOperationException("Gecersiz rol.")
        };

        nextWindow.Show();
        // The new window is assigned as MainWindow before Close(), so the application's main
        // window never points at the window being closed.
        Application.Current.MainWindow = nextWindow;
        Close();
    }
}
