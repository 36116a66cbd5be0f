/*
 * Loads recent call records from the history repository, wraps each one in an AppelLigne and keeps
 * that full list privately, while Appels exposes only the lines that match the current filter.
 * ChargerAsync computes the three totals from the full list and then calls Appliquer, which
 * rebuilds Appels from scratch. Changing Filtre, directly or through the Filtrer command, calls
 * Appliquer again. The recall command only raises AppelDemande, leaving dialling to whoever
 * subscribes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.App.ViewModels;

/// <summary>Journal des appels : entrants, sortants, manqués, avec rappel externe.</summary>
public sealed partial class HistoriqueViewModel : ObservableObject
{
    private readonly ICallHistoryRepository _history;
    /// <summary>
    /// Full unfiltered list, replaced on each successful load; Appels is always rebuilt from it
    /// rather than edited in place.
    /// </summary>
    private IReadOnlyList<AppelLigne> _tous = [];

    public HistoriqueViewModel(ICallHistoryRepository history) => _history = history;

    /// <summary>Numéro à préremplir dans le pavé pour un rappel.</summary>
    public event Action<string>? AppelDemande;

    public ObservableCollection<AppelLigne> Appels { get; } = new();

    /// <summary>"tous", "entrants", "sortants", "manques".</summary>
    [ObservableProperty] private string _filtre = "tous";
    [ObservableProperty] private bool _chargement;
    [ObservableProperty] private int _totalEntrants;
    [ObservableProperty] private int _totalSortants;
    [ObservableProperty] private int _totalManques;
    [ObservableProperty] private string? _erreur;

    public async Task ChargerAsync()
    {
        Chargement = true;
        Erreur = null;
        try
        {
            var records = await _history.RecentAsync();
            _tous = records.Select(r => new AppelLigne(r)).ToList();
            // Totals count the whole list, not the filtered view, so the counters stay the same
            // whatever filter is selected.
            TotalEntrants = _tous.Count(l => l.Appel.Direction == CallDirection.Entrant);
            TotalSortants = _tous.Count(l => l.Appel.Direction == CallDirection.Sortant);
            TotalManques = _tous.Count(l => l.Manque);
            Appliquer();
        }
        catch (ApiException ex)
        {
            // On failure, _tous and Appels keep what the previous load put there.
            Erreur = ex.Code == "OFFLINE"
                ? "Serveur injoignable : le journal ne peut pas être lu."
                : ex.Message;
        }
        finally
        {
            Chargement = false;
        }
    }

    private void Appliquer()
    {
        Appels.Clear();
        // Any unrecognised filter value, as well as "tous", shows every line.
        IEnumerable<AppelLigne> vue = Filtre switch
        {
            "entrants" => _tous.Where(l => l.Appel.Direction == CallDirection.Entrant),
            "sortants" => _tous.Where(l => l.Appel.Direction == CallDirection.Sortant),
            "manques" => _tous.Where(l => l.Manque),
            _ => _tous
        };
        foreach (AppelLigne ligne in vue) Appels.Add(ligne);
    }

    partial void OnFiltreChanged(string value) => Appliquer();

    [RelayCommand]
    private void Filtrer(string filtre) => Filtre = filtre;

    [RelayCommand]
    private void Rappeler(AppelLigne? ligne)
    {
        // The normalised form is only checked for emptiness; subscribers receive the number
        // exactly as it was stored.
        if (ligne is null || PhoneNumber.Normalize(ligne.Appel.RemoteNumber).Length == 0) return;
        AppelDemande?.Invoke(ligne.Appel.RemoteNumber);
    }
}
