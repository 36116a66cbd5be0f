// Doublure (stand-in) de SIPSorceryMedia.Windows : la carte son. Aucun périphérique ici, donc aucun
// échantillon micro ; PauseAudio/ResumeAudio posent un indicateur que les tests lisent.
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public sealed class WindowsAudioEndPoint(AudioEncoder encoder, int audioOutDeviceIndex = -1, int audioInDeviceIndex = -1,
    bool disableSource = false, bool disableSink = false)
{
    public bool EnPause { get; private set; }

    public event Action<AudioSamplingRatesEnum, uint, short[]>? OnAudioSourceRawSample;

    public Task PauseAudio()
    {
        EnPause = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        EnPause = false;
        return Task.CompletedTask;
    }

    public Task CloseAudio() => Task.CompletedTask;

    public Task CloseAudioSink() => Task.CompletedTask;

    public MediaEndPoints ToMediaEndPoints() => new() { AudioSource = this };
}
