/*
 * Integration tests for the realtime client and for settings storage. The Socket.IO client
 * connects to the Node API started by StubApi, authenticates with an access token and receives a
 * session revocation when the same user logs in elsewhere. JsonSettingsStore writes settings.json,
 * reads it back, and recovers when the file cannot be parsed. The realtime tests share one server
 * through the "api" collection, so they run one after another against the same accounts, while
 * each settings test works in its own temporary folder.
 */
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Infrastructure.Api;
using Selvinor.Crm.Infrastructure.Realtime;
using Selvinor.Crm.Infrastructure.Settings;

namespace Selvinor.Crm.Tests;

[Collection("api")]
public class RealtimeTests(StubApi stub)
{
    /// <summary>
    /// A second login for the same user under another workstation id must make the server push a
    /// revocation over the open socket. The test waits at most ten seconds for each of the two
    /// events.
    /// </summary>
    [Fact]
    public async Task Le_canal_se_connecte_avec_le_jeton_et_une_nouvelle_connexion_ailleurs_revoque_la_session()
    {
        using var api = new ApiClient(stub.ApiUrl);
        await api.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");
        await using var realtime = new SocketIoRealtimeClient();
        // RunContinuationsAsynchronously keeps the awaiting test code from running on the thread
        // that raises the client's event.
        var connecte = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var revoque = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        realtime.ConnectionChanged += (_, ok) => { if (ok) connecte.TrySetResult(true); };
        realtime.SessionRevoked += (_, motif) => revoque.TrySetResult(motif);

        // The token is passed as a delegate, so the client can read AccessToken whenever it needs
        // it.
        await realtime.ConnectAsync(api.BaseUrl, () => api.AccessToken);
        await connecte.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(realtime.IsConnected);

        using var ailleurs = new ApiClient(stub.ApiUrl);
        await ailleurs.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-2", "1.0.0");
        Assert.Equal("Votre compte a été ouvert sur un autre poste.", await revoque.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// A refused token must leave IsConnected false and never raise ConnectionChanged with true,
    /// and ConnectAsync must return without throwing. The three-second token bounds the attempt.
    /// </summary>
    [Fact]
    public async Task Un_jeton_refuse_ne_connecte_pas_et_ne_leve_rien()
    {
        await using var realtime = new SocketIoRealtimeClient();
        var connecte = false;
        realtime.ConnectionChanged += (_, ok) => connecte |= ok;

        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await realtime.ConnectAsync(new ApiClient(stub.ApiUrl).BaseUrl, () => "jeton-invalide", delai.Token);
        Assert.False(realtime.IsConnected);
        Assert.False(connecte);
    }
}

/// <summary>
/// Each test instance gets its own temporary folder, which Dispose deletes with its contents, so
/// settings files from different tests never meet.
/// </summary>
public class JsonSettingsStoreTests : IDisposable
{
    private readonly string _dossier = Directory.CreateTempSubdirectory("selvinor-reglages-").FullName;

    public void Dispose() => Directory.Delete(_dossier, recursive: true);

    [Fact]
    public async Task Les_reglages_enregistres_se_relisent()
    {
        var store = new JsonSettingsStore(_dossier);
        await store.LoadAsync();
        store.Current.ApiBaseUrl = "http://127.0.0.1:3000";
        store.Current.OnboardingDone = true;
        store.Current.Agent.LastPresence = AgentPresence.Pause;
        store.Current.Audio.RingVolume = 0.3;
        await store.SaveAsync();

        var relu = new JsonSettingsStore(_dossier);
        await relu.LoadAsync();
        Assert.Equal("http://127.0.0.1:3000", relu.Current.ApiBaseUrl);
        Assert.True(relu.Current.OnboardingDone);
        Assert.Equal(AgentPresence.Pause, relu.Current.Agent.LastPresence);
        Assert.Equal(0.3, relu.Current.Audio.RingVolume);
        // Enums are written by name, so the file contains the string "Pause" rather than a number.
        Assert.Contains("\"Pause\"", await File.ReadAllTextAsync(Path.Combine(_dossier, "settings.json")));
    }

    [Fact]
    public async Task Un_fichier_corrompu_est_mis_de_cote_et_les_valeurs_par_defaut_chargees()
    {
        // The JSON stops right after a property name, so it cannot be parsed.
        await File.WriteAllTextAsync(Path.Combine(_dossier, "settings.json"), "{ \"ApiBaseUrl\": ");
        var store = new JsonSettingsStore(_dossier);
        await store.LoadAsync();

        // Loading falls back to default AppSettings. It moves the unreadable file aside under a
        // settings.json.corrompu-* name, leaving no settings.json and exactly one such copy.
        Assert.Equal(new AppSettings().ApiBaseUrl, store.Current.ApiBaseUrl);
        Assert.False(File.Exists(Path.Combine(_dossier, "settings.json")));
        Assert.Single(Directory.GetFiles(_dossier, "settings.json.corrompu-*"));
    }
}
