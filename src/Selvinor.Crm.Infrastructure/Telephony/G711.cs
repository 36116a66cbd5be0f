/*
 * Builds 256-entry tables once, at type load, that expand G.711 µ-law and A-law bytes to 16-bit
 * PCM, and uses them to turn a payload into a level between 0 and 1. Both RmsLevel overloads scale
 * samples by 1/32768, take the root mean square, multiply by 3 and clamp.
 */
namespace Selvinor.Crm.Infrastructure.Telephony;

/// <summary>
/// Décodage G.711 (loi µ / loi A) pour la mesure des niveaux.
/// </summary>
internal static class G711
{
    private static readonly short[] MuLaw = BuildMuLaw();
    private static readonly short[] ALaw = BuildALaw();

    public static double RmsLevel(ReadOnlySpan<byte> payload, int payloadType)
    {
        if (payload.Length == 0) return 0;
        // Payload type 0 selects µ-law and 8 selects A-law; any other type returns -1, distinct
        // from the 0 of an empty payload.
        var table = payloadType switch { 0 => MuLaw, 8 => ALaw, _ => null };
        if (table is null) return -1; // codec non pris en charge
        double sum = 0;
        foreach (byte b in payload)
        {
            double s = table[b] / 32768.0;
            sum += s * s;
        }
        // Example: an RMS of 0.1 reads 0.3, and any RMS of about 0.334 or more reads 1.
        return Math.Clamp(Math.Sqrt(sum / payload.Length) * 3.0, 0, 1);
    }

    /// <summary>PCM déjà décodé.</summary>
    public static double RmsLevel(ReadOnlySpan<short> pcm)
    {
        if (pcm.Length == 0) return 0;
        double sum = 0;
        foreach (short s0 in pcm)
        {
            double s = s0 / 32768.0;
            sum += s * s;
        }
        return Math.Clamp(Math.Sqrt(sum / pcm.Length) * 3.0, 0, 1);
    }

    // Tables G.711 de l'UIT : valeurs de référence normalisées.
    private static short[] BuildMuLaw()
    {
        var t = new short[256];
        for (int i = 0; i < 256; i++)
        {
            // µ-law bytes are stored complemented; byte 0xFF gives u = 0 and so sample 0x84 - 0x84
            // = 0.
            int u = ~i & 0xFF;
            bool neg = (u & 0x80) != 0;
            int exp = (u >> 4) & 0x07;
            int mant = u & 0x0F;
            int sample = (((mant << 3) + 0x84) << exp) - 0x84;
            t[i] = (short)(neg ? -sample : sample);
        }
        return t;
    }

    private static short[] BuildALaw()
    {
        var t = new short[256];
        for (int i = 0; i < 256; i++)
        {
            // XOR with 0x55 flips the even bits of A-law bytes back.
            int a = (i ^ 0x55) & 0xFF;
            bool neg = (a & 0x80) != 0;
            int exp = (a >> 4) & 0x07;
            int mant = a & 0x0F;
            int sample = exp == 0
                ? (mant << 4) + 8
                : ((mant << 4) + 0x108) << (exp - 1);
            // In A-law a set sign bit means positive, the reverse of µ-law; byte 0x55 decodes to
            // -8.
            t[i] = (short)(neg ? sample : -sample);
        }
        return t;
    }
}
