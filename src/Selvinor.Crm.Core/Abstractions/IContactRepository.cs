using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Core.Abstractions;

public interface IContactRepository
{
    /// <summary>Recherche le contact correspondant au numéro entrant, et son historique.</summary>
    Task<ScreenPop> LookupAsync(string number, CancellationToken ct = default);

    /// <summary>Liste les contacts, filtrés sur un texte libre (nom, téléphone, email, société).</summary>
    Task<IReadOnlyList<Contact>> SearchAsync(string query, CancellationToken ct = default);

    /// <summary>
    /// Screen pop matches on PhoneNormalized, so it must stay in the same normalized form
    /// LookupAsync compares against.
    /// </summary>
    Task<Contact> UpsertAsync(Contact contact, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
