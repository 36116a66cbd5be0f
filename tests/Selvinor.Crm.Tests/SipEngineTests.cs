/*
 * Integration tests for SipSorceryEngine run against the StandInPbx central. A test can ring an
 * extension, cancel, hang up, put the call on hold or send audio from the far end, then inspect
 * what the engine sent back through the returned StandInCall. DemarrerAsync starts an engine and
 * waits for registration to settle, and EnLigneAsync adds an answered incoming call on top of
 * that. Each test uses its own extension number so the registrations kept by StandInPbx do not
 * overlap. The cases cover registration, incoming and outgoing calls, hold, DTMF, mute, audio
 * levels, far-end hang-up, rejection and blind transfer.
 */
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;
using Selvinor.Crm.Infrastructure.Telephony;
using SIPSorcery.SIP;

namespace Selvinor.Crm.Tests;

/// <summary>Le moteur SIP tel que l'application le démarre, sur le central de la doublure (StandInPbx).</summary>
public class SipEngineTests
{
    /// <summary>
    /// Subscribes to StatusChanged before StartAsync so the outcome cannot be missed. It then waits
    /// up to five seconds for the first Enregistre or Erreur, and WaitAsync throws if neither
    /// comes. Callers pass an empty password to obtain Erreur.
    /// </summary>
    private static async Task<SipSorceryEngine> DemarrerAsync(string extension, string motDePasse = "secret")
    {
        var engine = new SipSorceryEngine();
        var fin = new TaskCompletionSource<SipEngineStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.StatusChanged += (_, s) =>
        {
            if (s.State is RegistrationState.Enregistre or RegistrationState.Erreur) fin.TrySetResult(s);
        };
        var compte = new SipAccountSettings { Pbx = PbxKind.ThreeCx, Server = "pbx.test", Extension = extension, DisplayName = "Agent" };
        await engine.StartAsync(compte, motDePasse, new AudioSettings());
        await fin.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return engine;
    }

    /// <summary>
    /// Registers the extension, rings it from 0612345678 and answers. It returns the engine, its
    /// CurrentCall and the far-end handle used to drive or inspect the other side.
    /// </summary>
    private static async Task<(SipSorceryEngine Engine, CallSession Appel, StandInCall Loin)> EnLigneAsync(string extension)
    {
        var engine = await DemarrerAsync(extension);
        var loin = StandInPbx.Sonner(extension, "0612345678", "Jean Dupont");
        Assert.True(await engine.AnswerAsync());
        return (engine, engine.CurrentCall!, loin);
    }

    [Fact]
    public async Task L_enregistrement_accepte_rend_le_poste_pret_et_l_arret_le_retire()
    {
        var engine = await DemarrerAsync("101");
        Assert.Equal(RegistrationState.Enregistre, engine.Status.State);
        Assert.True(engine.IsRunning);
        Assert.True(StandInPbx.EstEnregistre("101"));

        await engine.StopAsync();
        Assert.Equal(RegistrationState.HorsLigne, engine.Status.State);
        Assert.False(StandInPbx.EstEnregistre("101"));
    }

    [Fact]
    public async Task L_enregistrement_refuse_met_le_poste_en_erreur_avec_le_message_du_moteur()
    {
        // With an empty password the central refuses the registration, and Detail carries the
        // engine's message.
        var engine = await DemarrerAsync("102", motDePasse: "");
        Assert.Equal(RegistrationState.Erreur, engine.Status.State);
        Assert.StartsWith("Identifiants refusés par le central", engine.Status.Detail);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Un_demarrage_impossible_laisse_le_poste_en_erreur_avec_son_message()
    {
        await using var engine = new SipSorceryEngine();
        var compte = new SipAccountSettings { Server = null!, Extension = "114" }; // amorçage sans hôte SIP
        // StartAsync lets the exception through, but by then Status is already Erreur with a
        // Detail, and IsRunning is false.
        await Assert.ThrowsAsync<NullReferenceException>(() => engine.StartAsync(compte, "secret", new AudioSettings()));
        Assert.Equal(RegistrationState.Erreur, engine.Status.State);
        Assert.NotNull(engine.Status.Detail);
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public async Task Un_appel_entrant_sonne_avec_le_nom_de_l_appelant_puis_passe_en_ligne_au_decroche()
    {
        var engine = await DemarrerAsync("103");
        CallSession? presente = null;
        engine.IncomingCall += (_, c) => presente = c;

        // IncomingCall has fired by the time Sonner returns, so the session is checked right away
        // without waiting.
        var loin = StandInPbx.Sonner("103", "0612345678", "Jean Dupont");
        Assert.NotNull(presente);
        Assert.Equal(CallState.Sonne, presente!.State);
        Assert.Equal(CallDirection.Entrant, presente.Direction);
        Assert.Equal("Jean Dupont", presente.RemoteName);
        Assert.Equal("0612345678", presente.RemoteNumber);

        Assert.True(await engine.AnswerAsync());
        Assert.Equal(CallState.EnLigne, presente.State);
        Assert.True(loin.Decroche);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Un_nom_affiche_egal_au_numero_ne_donne_pas_de_nom()
    {
        var engine = await DemarrerAsync("104");
        // A display name that is only the quoted number is not kept as RemoteName.
        StandInPbx.Sonner("104", "0612345678", "\"0612345678\"");
        Assert.Null(engine.CurrentCall!.RemoteName);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Un_deuxieme_appel_pendant_la_communication_part_en_occupe_sans_toucher_au_premier()
    {
        var (engine, appel, _) = await EnLigneAsync("105");
        // While a call is in line, the second invitation is answered 486 Busy Here, and
        // CurrentCall is still the first session.
        var second = StandInPbx.Sonner("105", "0700000000");

        Assert.Equal(SIPResponseStatusCodesEnum.BusyHere, second.Refus);
        Assert.Same(appel, engine.CurrentCall);
        Assert.Equal(CallState.EnLigne, appel.State);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Garde_reprise_DTMF_et_muet_pendant_la_communication()
    {
        var (engine, appel, loin) = await EnLigneAsync("106");

        // HoldAsync moves the local session to EnGarde, and the far end sees the call as held.
        Assert.True(await engine.HoldAsync());
        Assert.Equal(CallState.EnGarde, appel.State);
        Assert.True(loin.EnGarde);
        engine.SendDtmf('5'); // en garde : pas de DTMF
        Assert.True(await engine.ResumeAsync());
        Assert.Equal(CallState.EnLigne, appel.State);
        Assert.False(loin.EnGarde);
        // Resuming a call that is not on hold returns false.
        Assert.False(await engine.ResumeAsync());

        engine.SendDtmf('1');
        engine.SendDtmf('#');
        engine.SendDtmf('*');
        engine.SendDtmf('a');
        // '1' arrives as event 1, '#' as 11 and '*' as 10. 'a' is not a key, and the '5' sent
        // during hold was dropped, so only three events arrive.
        Assert.Equal([(byte)1, (byte)11, (byte)10], loin.Dtmf);

        loin.MettreEnGarde(true); // attente demandée par l'autre bout : l'état reste en ligne
        Assert.True(appel.RemoteOnHold);
        Assert.Equal(CallState.EnLigne, appel.State);
        // Releasing the far-end hold clears RemoteOnHold again.
        loin.MettreEnGarde(false);
        Assert.False(appel.RemoteOnHold);

        // Muting sets Muted on the session, and the far end sees the microphone stream suspended;
        // unmuting resumes it.
        engine.SetMute(true);
        Assert.True(appel.Muted);
        Assert.True(loin.MicroSuspendu);
        engine.SetMute(false);
        Assert.False(loin.MicroSuspendu);
        await engine.StopAsync();
    }

    [Fact]
    public async Task L_audio_de_l_autre_bout_donne_un_niveau_haut_parleur()
    {
        var (engine, _, loin) = await EnLigneAsync("107");
        var niveaux = new List<(double Micro, double HautParleur)>();
        engine.AudioLevel += (_, n) => niveaux.Add(n);

        // Audio sent by the far end must raise at least one AudioLevel report whose speaker value
        // is above 0.1 while the microphone value is 0.
        loin.EnvoyerAudio(0, Enumerable.Repeat((byte)0x20, 160).ToArray()); // PCMU fort
        Assert.Contains(niveaux, n => n.HautParleur > 0.1 && n.Micro == 0);
        await engine.StopAsync();
    }

    [Fact]
    public async Task L_autre_bout_qui_raccroche_termine_l_appel()
    {
        var (engine, appel, loin) = await EnLigneAsync("108");
        // A far-end hang-up ends the session in Termine with reason Raccroché.
        loin.Raccrocher();
        Assert.Equal(CallState.Termine, appel.State);
        Assert.Equal("Raccroché", appel.FailureReason);
        await engine.StopAsync();
    }

    [Fact]
    public async Task L_appelant_qui_abandonne_pendant_la_sonnerie_termine_l_appel_sans_decroche()
    {
        var engine = await DemarrerAsync("109");
        var loin = StandInPbx.Sonner("109", "0612345678");
        // Cancelling during ringing ends the call without AnsweredAt. A later AnswerAsync returns
        // false because there is nothing left to answer.
        loin.Annuler();
        Assert.Equal(CallState.Termine, engine.CurrentCall!.State);
        Assert.Null(engine.CurrentCall.AnsweredAt);
        Assert.False(await engine.AnswerAsync());
        await engine.StopAsync();
    }

    [Fact]
    public async Task Refuser_repond_Decline_et_termine_l_appel()
    {
        var engine = await DemarrerAsync("110");
        var loin = StandInPbx.Sonner("110", "0612345678");
        // Reject needs no await: the caller has already received 603 Decline, and the session ends
        // with reason Refusé.
        engine.Reject();

        Assert.Equal(SIPResponseStatusCodesEnum.Decline, loin.Refus);
        Assert.Equal(CallState.Termine, engine.CurrentCall!.State);
        Assert.Equal("Refusé", engine.CurrentCall.FailureReason);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Un_appel_sortant_passe_par_Appel_puis_EnLigne_et_se_raccroche()
    {
        var engine = await DemarrerAsync("111");
        var etats = new List<CallState>();
        // CallChanged records each state of the outgoing call; once the far end answers, the list
        // reads Appel then EnLigne.
        engine.CallChanged += (_, c) => etats.Add(c.State);

        var appel = await engine.DialAsync("06 12 34 56 78");
        Assert.NotNull(appel);
        Assert.Equal(CallDirection.Sortant, appel!.Direction);
        // The dialled text comes back without its spaces in RemoteNumber.
        Assert.Equal("0612345678", appel.RemoteNumber);
        Assert.Equal([CallState.Appel, CallState.EnLigne], etats);
        Assert.Null(await engine.DialAsync("0700000000")); // un appel déjà actif

        // Dernier is the far-end handle of the latest call StandInPbx received, used here to
        // confirm that the hang-up reached it.
        var loin = StandInPbx.Dernier!;
        await engine.HangupAsync();
        Assert.True(loin.Termine);
        Assert.Equal(CallState.Termine, appel.State);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Un_appel_sortant_d_un_poste_non_enregistre_echoue()
    {
        var engine = await DemarrerAsync("112", motDePasse: "");
        // With registration refused, DialAsync still returns a session rather than null, already
        // in Echec with the reason checked below.
        var appel = await engine.DialAsync("0612345678");
        Assert.Equal(CallState.Echec, appel!.State);
        Assert.Equal("Poste non enregistré sur le central", appel.FailureReason);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Le_transfert_aveugle_termine_l_appel_vers_la_destination()
    {
        var (engine, appel, loin) = await EnLigneAsync("113");
        // A blind transfer ends the local call with a reason naming the target, and the far end
        // records 201 as the transfer destination.
        Assert.True(await engine.BlindTransferAsync("201"));
        Assert.Equal(CallState.Termine, appel.State);
        Assert.Equal("Transféré vers 201", appel.FailureReason);
        Assert.Equal("201", loin.TransfereVers);
        await engine.StopAsync();
    }

    [Fact]
    public async Task Composer_avant_le_demarrage_ne_donne_pas_d_appel()
    {
        // Before StartAsync, DialAsync returns null, and await using still disposes the engine
        // that never started.
        await using var engine = new SipSorceryEngine();
        Assert.Null(await engine.DialAsync("0612345678"));
    }
}
