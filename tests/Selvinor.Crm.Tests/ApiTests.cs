/*
 * Integration tests that run ApiClient and its repositories over real HTTP against the StubApi
 * server, which is shared by the "api" xUnit collection. The client tests cover login, the second
 * factor, tenant lookup, licence refusal, silent token refresh, session resume, session loss and
 * offline errors. The repository tests log in first, then create, search, update and delete
 * contacts and write call history. Some checks use the typed results and others read the raw JSON
 * stored by the server. Because server state is shared across the collection, tests that must not
 * interfere use their own accounts, workstation IDs or numbers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;
using Selvinor.Crm.Infrastructure.Api;

namespace Selvinor.Crm.Tests;

/// <summary>Le client de l'API et ses dépôts, contre la doublure du serveur (stubs/api).</summary>
[Collection("api")]
public class ApiClientTests(StubApi stub)
{
    /// <summary>
    /// Each test gets its own client, so tokens never carry over between tests, while the server
    /// behind it stays shared.
    /// </summary>
    private ApiClient Client() => new(stub.ApiUrl);

    [Fact]
    public async Task La_connexion_ouvre_une_session_et_la_presence_est_acceptee()
    {
        using var api = Client();
        var login = await api.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");

        Assert.False(login.MfaRequired);
        Assert.Equal("Marie Curie", login.User!.FullName);
        Assert.Equal("ACME", login.Tenant!.Code);
        Assert.True(api.HasSession);
        // Without a second factor, login stores the returned access token on the client itself.
        Assert.Equal(login.AccessToken, api.AccessToken);
        // Passes only if the stored token is sent and accepted.
        await api.PresenceAsync("PAUSE", "Déjeuner", "1.0.0");
    }

    [Fact]
    public async Task Un_mauvais_mot_de_passe_rend_le_message_du_serveur()
    {
        using var api = Client();
        // A rejected password becomes a 401 ApiException whose Message is the server's own text,
        // and the client keeps no session.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ACME", "marie.curie", "faux", "POSTE-1", "1.0.0"));
        Assert.True(ex.IsUnauthorized);
        Assert.Equal("Code entreprise, identifiant ou mot de passe incorrect.", ex.Message);
        Assert.False(api.HasSession);
    }

    [Fact]
    public async Task Le_second_facteur_refuse_un_mauvais_code_puis_ouvre_la_session_et_ne_sert_qu_une_fois()
    {
        using var api = Client();
        // For this account, login only returns an MfaToken. No access token exists until the code
        // is verified.
        var etape = await api.LoginAsync("ACME", "paul.martin", "Second-facteur-1", "POSTE-2", "1.0.0");
        Assert.True(etape.MfaRequired);
        Assert.Null(api.AccessToken);

        // A wrong code does not consume the MfaToken, which is why the next call can still succeed
        // with it.
        var faux = await Assert.ThrowsAsync<ApiException>(() => api.VerifyMfaAsync(etape.MfaToken!, "000000"));
        Assert.Equal("Code de vérification incorrect.", faux.Message);

        var session = await api.VerifyMfaAsync(etape.MfaToken!, "424242");
        Assert.Equal("Paul Martin", session.User!.FullName);
        Assert.NotNull(api.AccessToken);

        // Once it has been accepted, the MfaToken is spent. Reusing it gives a 401 asking the user
        // to start over.
        var usee = await Assert.ThrowsAsync<ApiException>(() => api.VerifyMfaAsync(etape.MfaToken!, "424242"));
        Assert.Equal(401, usee.Status);
        Assert.Contains("recommencez", usee.Message);
    }

    [Fact]
    public async Task La_recherche_d_entreprise_trouve_le_code_et_rend_null_pour_un_inconnu()
    {
        using var api = Client();
        // The input has surrounding spaces and is in lowercase, yet it still finds the tenant
        // whose code is ACME.
        var acme = await api.LookupTenantAsync(" acme ");
        Assert.Equal("Acme Assistance", acme!.Name);
        Assert.Equal("Lyon", acme.City);
        // An unknown code yields null instead of an exception.
        Assert.Null(await api.LookupTenantAsync("INCONNU"));
    }

    [Fact]
    public async Task La_licence_de_la_doublure_est_toujours_refusee()
    {
        using var api = Client();
        await api.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");

        // Even after a valid login, bootstrap fails with 403 and the code LICENCE_INACTIVE.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.BootstrapAsync());
        Assert.Equal("LICENCE_INACTIVE", ex.Code);
        Assert.Equal(403, ex.Status);

        // The heartbeat does not throw: it returns a licence that is not active and carries no
        // token.
        var licence = await api.LicenceHeartbeatAsync();
        Assert.NotEqual("ACTIVE", licence.Status);
        Assert.False(licence.IsActive);
        Assert.Null(licence.Token);
    }

    [Fact]
    public async Task Un_jeton_d_acces_expire_est_rafraichi_sans_que_l_appelant_le_voie()
    {
        // This test uses its own server with a one-second access token lifetime, so waiting for
        // expiry does not disturb the shared one. It must be initialised before use and disposed
        // afterwards.
        var court = new StubApi { AccessTtlSeconds = 1 };
        await court.InitializeAsync();
        try
        {
            using var api = new ApiClient(court.ApiUrl);
            await api.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");
            var (acces, rafraichissement) = (api.AccessToken, api.RefreshToken);
            // Waiting 1.5 s against a 1 s lifetime guarantees that the token has expired.
            // PresenceAsync must still succeed, so the client refreshes silently and both tokens
            // change.
            await Task.Delay(1500);

            await api.PresenceAsync("AVAILABLE", null, "1.0.0");
            Assert.NotEqual(acces, api.AccessToken);
            Assert.NotEqual(rafraichissement, api.RefreshToken);
        }
        finally
        {
            await court.DisposeAsync();
        }
    }

    [Fact]
    public async Task Reprendre_avec_un_jeton_revoque_echoue_et_signale_la_session_perdue()
    {
        string jeton;
        using (var premier = Client())
        {
            await premier.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");
            jeton = premier.RefreshToken!;
            // Logging out revokes the refresh token kept just above on the server side.
            await premier.LogoutAsync();
            Assert.False(premier.HasSession);
        }

        using var api = Client();
        var perdue = false;
        // The handler is attached before ResumeAsync runs. With a revoked token, resume returns
        // false rather than throwing, and it raises SessionLost.
        api.SessionLost += (_, _) => perdue = true;
        Assert.False(await api.ResumeAsync(jeton));
        Assert.True(perdue);
        Assert.False(api.HasSession);
    }

    [Fact]
    public async Task Reprendre_sur_un_serveur_muet_rend_l_erreur_hors_ligne_au_bout_du_delai()
    {
        // Port 0 makes the operating system choose a free port. The listener accepts TCP
        // connections but never answers HTTP, so ResumeAsync must give up on its own timeout.
        var muet = new TcpListener(IPAddress.Loopback, 0); // accepte la connexion, ne répond jamais
        muet.Start();
        try
        {
            using var api = new ApiClient($"http://localhost:{((IPEndPoint)muet.LocalEndpoint).Port}/api/v1");
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.ResumeAsync("jeton"));
            // A timeout is reported with the same OFFLINE code as an unreachable server.
            Assert.Equal("OFFLINE", ex.Code);
        }
        finally
        {
            muet.Stop();
        }
    }

    [Fact]
    public async Task Apres_une_connexion_sur_un_autre_poste_l_appel_suivant_leve_une_ApiException_401()
    {
        using var premier = Client();
        await premier.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");
        var perdue = false;
        premier.SessionLost += (_, _) => perdue = true;
        using var second = Client();
        // Logging the same user in on another workstation invalidates the first client's session.
        await second.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-2", "1.0.0");

        // The first client's next call gets a 401 and also raises SessionLost.
        var ex = await Assert.ThrowsAsync<ApiException>(() => premier.PresenceAsync("AVAILABLE", null, "1.0.0"));
        Assert.Equal(401, ex.Status);
        Assert.True(perdue);
    }

    [Fact]
    public async Task Reprendre_avec_un_jeton_valide_rouvre_la_session()
    {
        using var premier = Client();
        await premier.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");

        using var api = Client();
        // A second client can resume from the refresh token of a session that is still live, then
        // make authenticated calls.
        Assert.True(await api.ResumeAsync(premier.RefreshToken!));
        await api.PresenceAsync("AVAILABLE", null, "1.0.0");
    }

    [Fact]
    public async Task Sans_serveur_l_erreur_porte_le_code_OFFLINE()
    {
        using var api = new ApiClient("http://127.0.0.1:9/api/v1");
        // A connection failure surfaces as an ApiException with the code OFFLINE.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ACME", "marie.curie", "x", "POSTE-1", "1.0.0"));
        Assert.Equal("OFFLINE", ex.Code);
    }

    [Fact]
    public async Task Changer_le_mot_de_passe_refuse_un_mauvais_actuel_et_le_nouveau_ouvre_la_session()
    {
        using var api = Client();
        var login = await api.LoginAsync("ACME", "lea.nouveau", "Provisoire-2026", "POSTE-3", "1.0.0");
        // This account has to change its password, and the flag is reported at login.
        Assert.True(login.User!.MustChangePassword);

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ChangePasswordAsync("faux", "Nouveau-secret-2026"));
        Assert.Equal("Le mot de passe actuel est incorrect.", ex.Message);

        // After the change, the new password logs in with the flag cleared, and the old password
        // is refused.
        await api.ChangePasswordAsync("Provisoire-2026", "Nouveau-secret-2026");
        using var ensuite = Client();
        var nouvelle = await ensuite.LoginAsync("ACME", "lea.nouveau", "Nouveau-secret-2026", "POSTE-3", "1.0.0");
        Assert.False(nouvelle.User!.MustChangePassword);
        await Assert.ThrowsAsync<ApiException>(() => Client().LoginAsync("ACME", "lea.nouveau", "Provisoire-2026", "POSTE-3", "1.0.0"));
    }
}

[Collection("api")]
public class ApiRepositoryTests(StubApi stub)
{
    /// <summary>
    /// Returns a client that is already logged in. Callers dispose it with using.
    /// </summary>
    private async Task<ApiClient> ConnecteAsync()
    {
        var api = new ApiClient(stub.ApiUrl);
        await api.LoginAsync("ACME", "marie.curie", "Bonjour-2026!", "POSTE-1", "1.0.0");
        return api;
    }

    [Fact]
    public async Task Les_fiches_se_creent_se_cherchent_remontent_par_le_numero_se_modifient_et_se_suppriment()
    {
        using var api = await ConnecteAsync();
        var contacts = new ApiContactRepository(api);
        var appels = new ApiCallHistoryRepository(api);

        // An Id-less contact is created, and the server assigns the Id. The display form 04 72 55
        // 66 77 is stored normalized as 0472556677.
        var cree = await contacts.UpsertAsync(new Contact
        {
            FullName = "Sophie Lambert", Company = "Lambert Conseil",
            PhoneNormalized = PhoneNumber.Normalize("04 72 55 66 77"), PhoneDisplay = "04 72 55 66 77",
        });
        Assert.NotEmpty(cree.Id);
        Assert.Equal("0472556677", cree.PhoneNormalized);

        // Search matches the name regardless of case and a leading part of the number, and it
        // excludes unrelated names.
        Assert.Contains(await contacts.SearchAsync("lambert"), c => c.Id == cree.Id);
        Assert.Contains(await contacts.SearchAsync("0472"), c => c.Id == cree.Id);
        Assert.DoesNotContain(await contacts.SearchAsync("dupont"), c => c.Id == cree.Id);

        // An answered outbound call to the same number is saved, so that the lookup below returns
        // one history entry.
        var appel = new CallSession(CallDirection.Sortant, "0472556677");
        appel.Transition(CallState.Appel);
        appel.Transition(CallState.EnLigne);
        appel.Transition(CallState.Termine);
        await appels.UpsertAsync(appel.ToRecord());

        // The international form +33 4 72 55 66 77 is normalized to 33472556677, yet it still
        // finds the contact stored as 0472556677.
        var fiche = await contacts.LookupAsync("+33 4 72 55 66 77");
        Assert.Equal(cree.Id, fiche.Contact!.Id);
        Assert.Equal("33472556677", fiche.NumberNormalized);
        var passe = Assert.Single(fiche.History);
        Assert.Equal(CallDirection.Sortant, passe.Direction);
        Assert.Equal(CallState.Termine, passe.FinalState);

        cree.Flagged = true;
        cree.FlaggedReason = "Impayé";
        // Upserting a contact that already has an Id updates that same record.
        var modifie = await contacts.UpsertAsync(cree);
        Assert.Equal(cree.Id, modifie.Id);
        Assert.True(modifie.Flagged);
        Assert.Equal("Impayé", modifie.FlaggedReason);

        await contacts.DeleteAsync(cree.Id);
        Assert.Null((await contacts.LookupAsync("0472556677")).Contact);
        // After deletion, the lookup finds no contact. Deleting again gives 404, and a contact
        // without a name is refused with 400.
        var absent = await Assert.ThrowsAsync<ApiException>(() => contacts.DeleteAsync(cree.Id));
        Assert.Equal(404, absent.Status);
        var sansNom = await Assert.ThrowsAsync<ApiException>(() => contacts.UpsertAsync(new Contact { PhoneDisplay = "0600000000" }));
        Assert.Equal(400, sansNom.Status);
    }

    [Fact]
    public async Task Un_entrant_sans_reponse_est_journalise_MISSED_et_relu_avec_le_nom_du_contact()
    {
        using var api = await ConnecteAsync();
        var appels = new ApiCallHistoryRepository(api);

        // An inbound call that rang and ended without being answered is the case the server stores
        // as MISSED.
        var appel = new CallSession(CallDirection.Entrant, "+33 6 12 34 56 78");
        appel.Transition(CallState.Sonne);
        appel.Transition(CallState.Termine, "Appel abandonné par l'appelant");
        var record = appel.ToRecord();
        // The contact Id is set by hand. RemoteName is then read back from the name the server
        // holds for contact c-1.
        record.ContactId = "c-1";
        await appels.UpsertAsync(record);
        // UpsertAsync fills the Id on the record it was given.
        Assert.NotEmpty(record.Id);

        // Reads the raw JSON to check the values sent on the wire. The reader maps them back to
        // Entrant and Termine.
        var brut = await api.GetAsync<JsonElement>("desktop/calls");
        var stocke = brut.EnumerateArray().Single(c => c.GetProperty("id").GetString() == record.Id);
        Assert.Equal("MISSED", stocke.GetProperty("finalState").GetString());
        Assert.Equal("INBOUND", stocke.GetProperty("direction").GetString());

        var relu = (await appels.RecentAsync()).Single(c => c.Id == record.Id);
        Assert.Equal(CallDirection.Entrant, relu.Direction);
        Assert.Equal(CallState.Termine, relu.FinalState);
        Assert.Equal("Jean Dupont", relu.RemoteName);
        Assert.Null(relu.AnsweredAt);

        record.Outcome = "Sans objet";
        // A second upsert of the same record updates it instead of adding another entry, checked
        // through ClientCallId.
        await appels.UpsertAsync(record);
        var recents = await appels.RecentAsync();
        Assert.Equal("Sans objet", Assert.Single(recents, c => c.ClientCallId == record.ClientCallId).Outcome);
    }

    [Fact]
    public async Task Un_appel_en_echec_est_journalise_FAILED_et_relu_en_Echec()
    {
        using var api = await ConnecteAsync();
        var appels = new ApiCallHistoryRepository(api);

        var appel = new CallSession(CallDirection.Sortant, "0700000000");
        appel.Transition(CallState.Appel);
        appel.Transition(CallState.Echec, "Occupé");
        // This time the Id is taken from the record that UpsertAsync returns.
        var record = await appels.UpsertAsync(appel.ToRecord());

        // A failed outbound call is read back with FinalState Echec and no remote name.
        var relu = (await appels.RecentAsync()).Single(c => c.Id == record.Id);
        Assert.Equal(CallState.Echec, relu.FinalState);
        Assert.Equal(CallDirection.Sortant, relu.Direction);
        Assert.Null(relu.RemoteName);
    }
}
