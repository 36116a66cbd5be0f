/*
 * Lists the Windows audio input and output devices that NAudio reports, with a default entry at
 * the top of each list.
 */
using NAudio.Wave;
using Selvinor.Crm.Core.Abstractions;

namespace Selvinor.Crm.Infrastructure.Audio;

public sealed class NAudioDeviceService : IAudioDeviceService
{
    public IReadOnlyList<AudioDevice> InputDevices()
    {
        // Index -1 with the flag set means the system default device. Real devices follow with
        // indices 0 to DeviceCount-1, so two microphones give three entries.
        var list = new List<AudioDevice> { new(-1, "Microphone par défaut (Windows)", true) };
        for (var i = 0; i < WaveIn.DeviceCount; i++)
        {
            var caps = WaveIn.GetCapabilities(i);
            list.Add(new AudioDevice(i, caps.ProductName, false));
        }

        return list;
    }

    public IReadOnlyList<AudioDevice> OutputDevices()
    {
        var list = new List<AudioDevice> { new(-1, "Haut-parleur par défaut (Windows)", true) };
        for (var i = 0; i < WaveOut.DeviceCount; i++)
        {
            var caps = WaveOut.GetCapabilities(i);
            list.Add(new AudioDevice(i, caps.ProductName, false));
        }

        return list;
    }
}
