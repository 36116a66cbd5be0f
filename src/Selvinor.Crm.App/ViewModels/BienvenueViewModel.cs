using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.Core.Abstractions;

namespace Selvinor.Crm.App.ViewModels;

/// <summary>Accueil du premier démarrage, affiché tant que la prise en main n'est pas faite.</summary>
public sealed partial class BienvenueViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;

    [ObservableProperty] private bool _affiche;

    public BienvenueViewModel(ISettingsStore settings)
    {
        _settings = settings;
        _affiche = !settings.Current.OnboardingDone;
    }

    [RelayCommand]
    private async Task CommencerAsync()
    {
        // The flag is set and the screen hidden before saving. If saving fails, the welcome stays
        // hidden for this session only.
        _settings.Current.OnboardingDone = true;
        Affiche = false;
        await _settings.SaveAsync();
    }
}
