/*
 * Starts the console: settings load first because the log folder and the API address come from
 * them, then every service and view model is registered as a singleton, the main window is shown
 * bound to the shell view model, and the saved session is resumed. When the window closes, the
 * first Closing is cancelled so that the session and telephony services can be disposed
 * asynchronously. A flag then lets the second close, the one raised by Shutdown, go through.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selvinor.Crm.App.Services;
using Selvinor.Crm.App.ViewModels;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Infrastructure.Api;
using Selvinor.Crm.Infrastructure.Audio;
using Selvinor.Crm.Infrastructure.Realtime;
using Selvinor.Crm.Infrastructure.Settings;
using Selvinor.Crm.Infrastructure.Telephony;

namespace Selvinor.Crm.App;

/// <summary>Composition de la console : réglages, services, view models, puis la fenêtre principale.</summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds it. OnFermeture checks it before resolving anything.
    /// </summary>
    private ServiceProvider? _services;
    /// <summary>
    /// Set once cleanup has run, so the Closing raised again by Shutdown is not cancelled a second
    /// time.
    /// </summary>
    private bool _ferme;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Loaded before any registration, because the log directory and ApiBaseUrl below are read
        // from it.
        var settings = new JsonSettingsStore();
        await settings.LoadAsync();

        var services = new ServiceCollection();
        services.AddLogging(b => b
            .SetMinimumLevel(LogLevel.Debug)
            .AddProvider(new FileLoggerProvider(Path.Combine(settings.DataDirectory, "logs"))));
        services.AddSingleton<ISettingsStore>(settings);
        services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        // ApiBaseUrl est la racine du serveur, sans le suffixe /api/v1.
        services.AddSingleton(sp => new ApiClient(settings.Current.ApiBaseUrl.TrimEnd('/') + "/api/v1",
            sp.GetRequiredService<ILogger<ApiClient>>()));
        // Resolves to the same ApiClient instance, so code that asks for the interface and code
        // that asks for the concrete class share one session and one set of tokens.
        services.AddSingleton<IApiClient>(sp => sp.GetRequiredService<ApiClient>());
        services.AddSingleton<IRealtimeClient, SocketIoRealtimeClient>();
        services.AddSingleton<IContactRepository, ApiContactRepository>();
        services.AddSingleton<ICallHistoryRepository, ApiCallHistoryRepository>();
        services.AddSingleton<ISipEngine, SipSorceryEngine>();
        services.AddSingleton<IAudioDeviceService, NAudioDeviceService>();
        services.AddSingleton<IMicrophoneMonitor, NAudioMicrophoneMonitor>();
        services.AddSingleton<AppState>();
        services.AddSingleton<RingtonePlayer>();
        services.AddSingleton<TelephonyCoordinator>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<SessionService>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<BienvenueViewModel>();
        services.AddSingleton<PosteViewModel>();
        services.AddSingleton<ContactsViewModel>();
        services.AddSingleton<HistoriqueViewModel>();
        services.AddSingleton<ParametresViewModel>();
        services.AddSingleton<ShellViewModel>();
        _services = services.BuildServiceProvider();

        // The whole service graph is created when the shell view model is resolved here.
        var fenetre = new MainWindow { DataContext = _services.GetRequiredService<ShellViewModel>() };
        fenetre.Closing += OnFermeture;
        MainWindow = fenetre;
        fenetre.Show();

        // Runs after Show, so the window is already visible while the previous session is being
        // resumed.
        await _services.GetRequiredService<SessionService>().ReprendreAsync();
    }

    /// <summary>À la fermeture, la session et le poste s'arrêtent proprement avant la sortie.</summary>
    private async void OnFermeture(object? sender, CancelEventArgs e)
    {
        if (_ferme || _services is null)
        {
            return;
        }

        // The handler is async void, so WPF reads Cancel at the first await. Without this line the
        // window would close before disposal finished.
        e.Cancel = true;
        try
        {
            await _services.GetRequiredService<SessionService>().DisposeAsync();
            await _services.GetRequiredService<TelephonyCoordinator>().DisposeAsync();
        }
        catch (Exception ex)
        {
            // A failure in either disposal is only logged. The application still shuts down.
            _services.GetRequiredService<ILogger<App>>().LogWarning(ex, "Arrêt incomplet de la session");
        }

        _ferme = true;
        Shutdown();
    }
}
