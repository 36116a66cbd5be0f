using NAudio.Wave;

namespace Selvinor.Crm.App.Services;

/// <summary>
/// Sonnerie d'appel entrant : deux tonalités superposées (425 et 440 Hz), 1,5 seconde de
/// sonnerie toutes les cinq secondes. Aucun fichier audio n'est embarqué : c'est une
/// synthèse pure, fonction du temps seul.
/// </summary>
public sealed class RingtonePlayer : IDisposable
{
    private readonly object _gate = new();
    private WaveOut? _out;

    public void Start(int deviceIndex, double volume)
    {
        // Start stops any previous output first, so at most one WaveOut plays. Volume is clamped
        // to 0..1.
        lock (_gate)
        {
            // Stop takes the same lock again. Monitor locks are reentrant, so this does not
            // deadlock.
            Stop();
            try
            {
                _out = new WaveOut { DeviceNumber = deviceIndex };
                _out.Init(new RingProvider((float)Math.Clamp(volume, 0, 1)));
                _out.Play();
            }
            catch
            {
                // Pas de sortie audio disponible : l'appel reste joignable par l'interface visuelle.
                _out?.Dispose();
                _out = null;
            }
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_out is null)
            {
                return;
            }

            try
            {
                _out.Stop();
            }
            catch
            {
                // Arrêt défensif : la ressource est libérée juste après quoi qu'il arrive.
            }
            // Dispose runs even when Stop threw.
            _out.Dispose();
            _out = null;
        }
    }

    public void Dispose() => Stop();

    private sealed class RingProvider : ISampleProvider
    {
        private const int Rate = 44100;
        private readonly float _gain;
        private long _pos;

        public RingProvider(float gain)
        {
            _gain = gain;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public int Read(Span<float> buffer)
        {
            var n = buffer.Length;
            for (var i = 0; i < n; i++)
            {
                // Time comes only from the sample count, so the pattern restarts only with a new
                // provider.
                var t = _pos / (double)Rate;
                // Rings during the first 1.5 s of each 5 s cycle and stays silent for the
                // remaining 3.5 s.
                var dansCycle = t % 5.0;
                float s = 0f;
                if (dansCycle < 1.5)
                {
                    // The 20 ms fade-in and 50 ms fade-out avoid clicks. At 0.01 s the envelope is
                    // 0.5, and at 1.475 s it is 0.5 again.
                    var enveloppe = (float)Math.Min(1d, Math.Min(dansCycle / 0.02, (1.5 - dansCycle) / 0.05));
                    var tonalite = Math.Sin(2 * Math.PI * 425.0 * t) + Math.Sin(2 * Math.PI * 440.0 * t);
                    // The two sines sum to at most 2. Dividing by 2 and then halving keeps the
                    // peak at half the gain.
                    s = enveloppe * _gain * 0.5f * (float)tonalite / 2f;
                }
                buffer[i] = s;
                _pos++;
            }
            // The whole buffer is always filled, so playback never ends on its own.
            return n;
        }
    }
}
