/*
 * Declares the softphone engine contract. It is started with a SIP account, a separately supplied
 * password and audio settings. It then reports registration status, incoming calls and call
 * changes through events. It also controls the one current call: answer, reject, dial, hang up,
 * hold, resume, blind transfer, DTMF and mute.
 */
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.Core.Abstractions;

/// <summary>État du compte SIP.</summary>
public sealed record SipEngineStatus(RegistrationState State, string Detail, DateTimeOffset At);

public interface ISipEngine : IAsyncDisposable
{
    SipEngineStatus Status { get; }
    CallSession? CurrentCall { get; }
    bool IsRunning { get; }

    event EventHandler<SipEngineStatus>? StatusChanged;
    event EventHandler<CallSession>? IncomingCall;
    event EventHandler<CallSession>? CallChanged;
    /// <summary>Niveaux d'entrée micro et de sortie haut-parleur, 0..1, émis pendant un appel.</summary>
    event EventHandler<(double Micro, double HautParleur)>? AudioLevel;

    /// <summary>
    /// The password is passed on its own because SipAccountSettings keeps no password.
    /// </summary>
    Task StartAsync(SipAccountSettings account, string password, AudioSettings audio, CancellationToken ct = default);
    Task StopAsync();

    /// <summary>Accepte l'appel entrant.</summary>
    Task<bool> AnswerAsync();
    void Reject();

    /// <summary>
    /// The session is nullable, so callers must handle a dial that yields no call.
    /// </summary>
    Task<CallSession?> DialAsync(string number);
    Task HangupAsync();

    Task<bool> HoldAsync();
    Task<bool> ResumeAsync();
    Task<bool> BlindTransferAsync(string destination);
    void SendDtmf(char digit);
    void SetMute(bool muted);
}
