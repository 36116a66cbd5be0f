using NAudio.Wave;
using Selvinor.Crm.Core.Abstractions;

namespace Selvinor.Crm.Infrastructure.Audio;

/// <summary>Mesure du niveau micro (échantillons PCM 16 bits). Valeur crête normalisée sur [0, 1].</summary>
public sealed class NAudioMicrophoneMonitor : IMicrophoneMonitor
{
    private WaveIn? _in;

    public void Start(int deviceIndex, Action<double> niveau)
    {
        // Stop first, so a repeated Start replaces the previous capture instead of leaving two
        // devices recording.
        Stop();

        var wavein = new WaveIn
        {
            DeviceNumber = deviceIndex,
            WaveFormat = new WaveFormat(16_000, 16, 1),
            BufferMilliseconds = 60,
        };
        wavein.DataAvailable += (_, e) =>
        {
            double peak = 0;
            // A trailing odd byte is skipped. -32768 / 32768.0 gives 1.0, so the peak stays within
            // [0, 1].
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
            {
                // Little-endian : octet bas puis octet haut.
                var sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768.0);
                if (sample > peak) peak = sample;
            }
            niveau(peak);
        };

        try
        {
            wavein.StartRecording();
            // The field is set only after recording starts, so Stop never touches a device that
            // failed to open.
            _in = wavein;
        }
        catch
        {
            // Permission micro refusée (Windows) ou périphérique indisponible : l'indicateur reste à zéro.
            wavein.Dispose();
            niveau(0);
        }
    }

    public void Stop()
    {
        var current = _in;
        // The field is cleared before stopping, so repeated Stop or Dispose calls return early.
        _in = null;
        if (current is null)
            return;

        try { current.StopRecording(); } catch { /* le périphérique a pu disparaître pendant l'arrêt */ }
        current.Dispose();
    }

    public void Dispose() => Stop();
}
