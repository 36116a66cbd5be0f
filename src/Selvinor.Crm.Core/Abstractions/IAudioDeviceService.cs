namespace Selvinor.Crm.Core.Abstractions;

/// <summary>Un périphérique audio, identifié par son index NAudio.</summary>
public sealed record AudioDevice(int Index, string Name, bool IsDefault);

/// <summary>
/// These indexes are the values that IMicrophoneMonitor.Start expects, where -1 means the default
/// device.
/// </summary>
public interface IAudioDeviceService
{
    IReadOnlyList<AudioDevice> InputDevices();
    IReadOnlyList<AudioDevice> OutputDevices();
}
