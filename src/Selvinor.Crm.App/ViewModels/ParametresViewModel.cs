/*
 * Backs a settings page: it loads the saved audio settings and the current device lists into
 * bindable properties, saves them back, plays a short ringtone test and changes the password.
 * Every reload and every change of input device restarts microphone level monitoring, but only
 * once the monitor field is set. ArreterMicro stops it. Level readings reach the page through the
 * UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.App.Services;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.App.ViewModels;

public sealed partial class ParametresViewModel : ObservableObject
{
    private readonly ISettingsStore _settings;
    private readonly IAudioDeviceService _audio;
    private readonly RingtonePlayer _ring;
    private readonly SessionService _session;
    private IMicrophoneMonitor? _micro;

    [ObservableProperty] private string? _message;
    [ObservableProperty] private string _messageTon = "ok";
    [ObservableProperty] private AudioDevice? _entree;
    [ObservableProperty] private AudioDevice? _sortie;
    [ObservableProperty] private double _volumeSonnerie = 0.8;
    [ObservableProperty] private bool _annulationEcho = true;
    [ObservableProperty] private string? _mdpMessage;
    [ObservableProperty] private string _mdpTon = "ok";
    [ObservableProperty] private bool _sonnerieEnCours;

    /// <summary>Niveau du micro choisi, 0 à 100, pour le VU-mètre.</summary>
    [ObservableProperty] private double _niveauMicro;

    public ObservableCollection<AudioDevice> Entrees { get; } = new();
    public ObservableCollection<AudioDevice> Sorties { get; } = new();

    public ParametresViewModel(AppState state, ISettingsStore settings, IAudioDeviceService audio,
        RingtonePlayer ring, SessionService session, IMicrophoneMonitor micro)
    {
        State = state;
        _settings = settings;
        _audio = audio;
        _ring = ring;
        _session = session;
        // Loading selects an input device, which runs OnEntreeChanged; EcouterMicro returns at
        // once here because the monitor field is still null.
        Recharger();
        // Affecté après le premier chargement : le micro n'écoute que lorsque la page est affichée.
        _micro = micro;
    }

    public AppState State { get; }

    public string Version => SessionService.AppVersion;

    public void Recharger()
    {
        var s = _settings.Current;
        RafraichirPeripheriques(s.Audio.InputDeviceIndex, s.Audio.OutputDeviceIndex);
        VolumeSonnerie = s.Audio.RingVolume;
        AnnulationEcho = s.Audio.EchoCancellation;
        Message = null;
        MdpMessage = null;
        EcouterMicro();
    }

    /// <summary>
    /// Called only when the selected input actually changes, so the level meter follows the newly
    /// chosen device.
    /// </summary>
    partial void OnEntreeChanged(AudioDevice? value) => EcouterMicro();

    /// <summary>Le niveau arrive sur le thread audio : il est remis au thread UI.</summary>
    private void EcouterMicro()
    {
        if (_micro is null) return;
        var ui = Application.Current.Dispatcher;
        // With no input selected the monitor gets -1. A reading of 0.427 is scaled and rounded to
        // 43 on the meter.
        _micro.Start(Entree?.Index ?? -1, n => ui.BeginInvoke(() => NiveauMicro = Math.Round(n * 100)));
    }

    /// <summary>Coupe le VU-mètre quand l'agent quitte la page.</summary>
    public void ArreterMicro()
    {
        _micro?.Stop();
        NiveauMicro = 0;
    }

    [RelayCommand]
    private async Task EnregistrerAudioAsync()
    {
        // Edits the audio section of the current settings object in place, then persists the whole
        // object with SaveAsync.
        var a = _settings.Current.Audio;
        a.InputDeviceIndex = Entree?.Index ?? -1;
        a.OutputDeviceIndex = Sortie?.Index ?? -1;
        // Only the stored value is limited to 0..1 (a slider value of 1.3 is saved as 1); the
        // bound property keeps its value.
        a.RingVolume = Math.Clamp(VolumeSonnerie, 0, 1);
        a.EchoCancellation = AnnulationEcho;
        await _settings.SaveAsync();
        Message = "Périphériques enregistrés. Ils seront utilisés dès le prochain appel.";
        MessageTon = "ok";
    }

    [RelayCommand]
    private async Task TesterSonnerieAsync()
    {
        // Guards against overlapping tests. The ringtone plays for 2200 ms on the selected,
        // possibly unsaved, output at the unclamped volume.
        if (SonnerieEnCours) return;
        SonnerieEnCours = true;
        _ring.Start(Sortie?.Index ?? -1, VolumeSonnerie);
        await Task.Delay(2200);
        _ring.Stop();
        SonnerieEnCours = false;
    }

    [RelayCommand]
    private void RafraichirPeripheriques() =>
        RafraichirPeripheriques(Entree?.Index ?? -1, Sortie?.Index ?? -1);

    private void RafraichirPeripheriques(int entree, int sortie)
    {
        Entrees.Clear();
        foreach (var d in _audio.InputDevices()) Entrees.Add(d);
        Sorties.Clear();
        foreach (var d in _audio.OutputDevices()) Sorties.Add(d);
        // Falls back to the first device if the wanted index is gone, or to null if the list is
        // empty.
        Entree = Entrees.FirstOrDefault(d => d.Index == entree) ?? Entrees.FirstOrDefault();
        Sortie = Sorties.FirstOrDefault(d => d.Index == sortie) ?? Sorties.FirstOrDefault();
    }

    [RelayCommand]
    private async Task ChangerMotDePasseAsync(object? boxes)
    {
        // The parameter must be an array of exactly three PasswordBox controls in the order
        // current, new, confirmation; anything else is ignored silently.
        if (boxes is not object[] { Length: 3 } arr || arr[0] is not PasswordBox current ||
            arr[1] is not PasswordBox nouveau || arr[2] is not PasswordBox confirmation)
            return;
        MdpMessage = null;
        // Checked locally before any server call: a nine-character password is rejected here.
        if (nouveau.Password.Length < 10) { MdpTon = "danger"; MdpMessage = "Dix caractères minimum."; return; }
        if (nouveau.Password != confirmation.Password) { MdpTon = "danger"; MdpMessage = "Les deux saisies ne correspondent pas."; return; }
        try
        {
            await _session.ChangerMotDePasseAsync(current.Password, nouveau.Password);
            // The boxes are cleared only after success. An ApiException leaves them filled and
            // shows its message; other exceptions are not caught.
            current.Clear(); nouveau.Clear(); confirmation.Clear();
            MdpTon = "ok"; MdpMessage = "Mot de passe changé.";
        }
        catch (ApiException ex) { MdpTon = "danger"; MdpMessage = ex.Message; }
    }
}
