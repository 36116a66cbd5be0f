/*
 * Holds audio preferences. A device index of -1 selects the default device, as the monitor
 * contract states.
 */
namespace Selvinor.Crm.Core.Models;

/// <summary>Paramètres audio.</summary>
public sealed class AudioSettings
{
    public int InputDeviceIndex { get; set; } = -1;
    public int OutputDeviceIndex { get; set; } = -1;
    public bool EchoCancellation { get; set; } = true;
    public double RingVolume { get; set; } = 0.8;
}
