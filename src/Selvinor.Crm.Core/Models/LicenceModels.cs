namespace Selvinor.Crm.Core.Models;

/// <summary>Formules commerciales SELVINOR Infinity CRM.</summary>
public enum LicencePack
{
    /// <summary>
    /// The only value, so it is also the default.
    /// </summary>
    Entreprise,
}

public enum LicenceDuration
{
    UnAn,
    DeuxAns,
    TroisAns,
    AVie,
}
