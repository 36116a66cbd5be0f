// Doublure (stand-in) : le central téléphonique et l'autre bout des appels, en mémoire, pour les tests
// du moteur SIP hors Windows. Ce type n'existe pas dans SIPSorcery.
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;

namespace SIPSorcery.SIP;

/// <summary>Un appel vu du central : ce que l'agent en a fait, et ce que l'autre bout peut y faire.</summary>
public sealed class StandInCall
{
    internal StandInCall(SIPUserAgent agent, string correspondant)
    {
        Agent = agent;
        Correspondant = correspondant;
    }

    internal SIPUserAgent Agent { get; }
    internal SIPServerUserAgent? Invitation { get; set; }
    internal VoIPMediaSession? Media { get; set; }

    public string Correspondant { get; }
    public bool Decroche { get; internal set; }
    public SIPResponseStatusCodesEnum? Refus { get; internal set; }
    public bool Termine { get; internal set; }
    public bool EnGarde { get; internal set; }
    public string? TransfereVers { get; internal set; }
    public List<byte> Dtmf { get; } = [];

    /// <summary>Micro du poste suspendu (PauseAudio) pendant cet appel.</summary>
    public bool MicroSuspendu => Media?.Points.AudioSource?.EnPause ?? false;

    /// <summary>L'autre bout raccroche (BYE).</summary>
    public void Raccrocher()
    {
        Termine = true;
        Agent.RaccrocheParLeCorrespondant(RequeteDuCorrespondant());
    }

    /// <summary>L'appelant abandonne pendant que le poste sonne (CANCEL).</summary>
    public void Annuler()
    {
        Termine = true;
        Agent.AnnuleParLeCorrespondant(Invitation!, RequeteDuCorrespondant());
    }

    private SIPRequest RequeteDuCorrespondant() =>
        SIPRequest.GetRequest(SIPMethodsEnum.INVITE, StandInPbx.Adresse(Correspondant));

    /// <summary>L'autre bout met en attente (true) ou reprend (false).</summary>
    public void MettreEnGarde(bool enGarde) => Agent.GardeDuCorrespondant(enGarde);

    /// <summary>L'autre bout envoie un paquet RTP audio de ce type de charge.</summary>
    public void EnvoyerAudio(int payloadType, byte[] payload) =>
        Media?.Recevoir(new IPEndPoint(IPAddress.Loopback, 0), SDPMediaTypesEnum.audio, new RTPPacket(payloadType, payload));
}

/// <summary>Le central : les postes enregistrés (extension → transport) et le dernier appel.</summary>
public static class StandInPbx
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, SIPTransport> Postes = [];

    /// <summary>Le dernier appel présenté ou composé.</summary>
    public static StandInCall? Dernier { get; private set; }

    public static bool EstEnregistre(string extension)
    {
        lock (Gate) return Postes.ContainsKey(extension);
    }

    /// <summary>Fait sonner un poste enregistré depuis un numéro, avec un nom affiché facultatif.</summary>
    public static StandInCall Sonner(string extension, string numero, string? nom = null)
    {
        SIPTransport transport;
        lock (Gate)
        {
            if (!Postes.TryGetValue(extension, out transport!))
                throw new InvalidOperationException($"Le poste {extension} n'est pas enregistré.");
        }

        var agent = transport.Agents.Last();
        var appel = Dernier = new StandInCall(agent, numero);
        var from = new SIPFromHeader(nom, Adresse(numero));
        var invite = new SIPRequest(SIPMethodsEnum.INVITE, Adresse(extension), new SIPHeader(from))
        {
            Appel = appel,
        };
        appel.Invitation = new SIPServerUserAgent(appel);
        agent.Recevoir(invite);
        return appel;
    }

    /// <summary>L'adresse SIP d'un poste ou d'un numéro sur le central.</summary>
    internal static SIPURI Adresse(string utilisateur) =>
        new(utilisateur, "pbx", null, SIPSchemesEnum.sip, SIPProtocolsEnum.udp);

    internal static StandInCall Composer(SIPUserAgent agent, string destination) =>
        Dernier = new StandInCall(agent, destination);

    internal static bool EstEnregistre(SIPTransport transport)
    {
        lock (Gate) return Postes.ContainsValue(transport);
    }

    internal static void Enregistrer(string extension, SIPTransport transport)
    {
        lock (Gate) Postes[extension] = transport;
    }

    internal static void Retirer(string extension, SIPTransport transport)
    {
        lock (Gate)
        {
            if (Postes.TryGetValue(extension, out var t) && t == transport) Postes.Remove(extension);
        }
    }

    internal static void Oublier(SIPTransport transport)
    {
        lock (Gate)
        {
            foreach (var ext in Postes.Where(p => p.Value == transport).Select(p => p.Key).ToList())
                Postes.Remove(ext);
        }
    }
}
