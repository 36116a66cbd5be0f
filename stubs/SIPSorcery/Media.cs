// Doublure (stand-in) de SIPSorcery.Media, SIPSorcery.Net et SIPSorceryMedia.Abstractions :
// la session média d'un appel, sans RTP réel ; StandInCall.EnvoyerAudio y fait arriver des paquets.
using System.Net;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum { audio, video }

    public sealed class RTPHeader(int payloadType)
    {
        public int PayloadType { get; } = payloadType;
    }

    public sealed class RTPPacket(int payloadType, byte[] payload)
    {
        public RTPHeader Header { get; } = new(payloadType);
        public byte[] Payload { get; } = payload;
    }
}

namespace SIPSorcery.Media
{
    /// <summary>Codecs proposés par l'extrémité audio ; la doublure n'encode rien.</summary>
    public sealed class AudioEncoder(bool includeLinearFormats, bool includeOpus);

    public sealed class VoIPMediaSession(MediaEndPoints points)
    {
        public MediaEndPoints Points { get; } = points;
        public bool AcceptRtpFromAny { get; set; }
        public bool Closed { get; private set; }

        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

        internal void Recevoir(IPEndPoint from, SDPMediaTypesEnum media, RTPPacket packet)
        {
            if (!Closed) OnRtpPacketReceived?.Invoke(from, media, packet);
        }

        /// <summary>
        /// Close only sets Closed and ignores reason, while SIPSorcery also closes the underlying
        /// RTP sessions.
        /// </summary>
        public void Close(string reason) => Closed = true;
    }
}

namespace SIPSorceryMedia.Abstractions
{
    public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000 }

    public sealed class MediaEndPoints
    {
        public WindowsAudioEndPoint? AudioSource { get; init; }
    }
}
