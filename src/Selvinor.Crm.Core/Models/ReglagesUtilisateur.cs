namespace Selvinor.Crm.Core.Models;

/// <summary>Statut de présence de l'agent.</summary>
public enum AgentPresence
{
    /// <summary>
    /// Disponible is 0 and also the explicit default of LastPresence.
    /// </summary>
    Disponible,
    EnAppel,
    Pause,
    HorsLigne,
}

/// <summary>Paramètres globaux du logiciel.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Fresh settings start at version 2.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public bool OnboardingDone { get; set; }
    /// <summary>URL racine de l'API SELVINOR Infinity CRM (sans le suffixe /api/v1).</summary>
    public string ApiBaseUrl { get; set; } = "https://api.crm.example";
    /// <summary>
    /// Created eagerly so a new instance never has null Audio or Agent.
    /// </summary>
    public AudioSettings Audio { get; set; } = new();
    public AgentSettings Agent { get; set; } = new();
    /// <summary>Jeton de rafraîchissement, chiffré via ISecretProtector — jamais en clair.</summary>
    public string ProtectedRefreshToken { get; set; } = string.Empty;
    /// <summary>Nom lisible de cette machine — identifie la station agent.</summary>
    public string DeviceName { get; set; } = Environment.MachineName;
}

/// <summary>État persistable de l'agent — repris au redémarrage sans repasser par l'écran de connexion.</summary>
public sealed class AgentSettings
{
    /// <summary>Code entreprise ayant servi à la dernière connexion.</summary>
    public string CompanyCode { get; set; } = string.Empty;
    /// <summary>Identifiant saisi (username ou email).</summary>
    public string Identifier { get; set; } = string.Empty;
    /// <summary>Dernier statut de présence de l'agent.</summary>
    public AgentPresence LastPresence { get; set; } = AgentPresence.Disponible;
    /// <summary>Rail compact (sans libellés) ou déployé.</summary>
    public bool RailCollapsed { get; set; }
}
