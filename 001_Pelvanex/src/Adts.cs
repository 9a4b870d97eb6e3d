/*
 * Locates ADTS frame headers in an AAC byte stream by scanning for the sync pattern. It decodes
 * the first header into a Config carrying a two-byte AudioSpecificConfig, and splits the stream
 * into payload ranges. Read and Frames each scan from offset zero on their own and share only the
 * rate table and sync helpers.
 */
namespace Pelvanex;

using System;
using System.Collections.Generic;

public static class Adts
{
    // ADTS header: syncword + layout (spec §7.10). Only fixed fields matter for slicing.
    private static readonly int[] Rates =
    {
        96000, 88200, 64000, 48000, 44100, 32000, 24000,
        22050, 16000, 12000, 11025, 8000, 7350,
    };

    public static Config? Read(ReadOnlySpan<byte> file)
    {
        int i = Sync(file, 0);
        if (i < 0 || file.Length - i < 7) return null;
        var h = file.Slice(i);
        int objectType = (h[2] >> 6) + 1; // stored value is type-1
        int rateIndex = (h[2] >> 2) & 0xF;
        int channels = ((h[2] & 1) << 2) | (h[3] >> 6);
        if (rateIndex >= Rates.Length) return null;
        // Packs 5 bits of object type, 4 of rate index and 4 of channel configuration; type 2,
        // index 4 and 2 channels give bytes 0x12, 0x10.
        byte[] asc =
        {
            (byte)((objectType << 3) | (rateIndex >> 1)),
            (byte)(((rateIndex & 1) << 7) | (channels << 3)),
        };
        return new Config(objectType, Rates[rateIndex], channels, asc);
    }

    public static List<Frame> Frames(ReadOnlySpan<byte> file)
    {
        var frames = new List<Frame>();
        int i = Sync(file, 0);
        while (i >= 0 && file.Length - i >= 7)
        {
            var h = file.Slice(i);
            // The 13-bit frame length is spread over bytes 3 to 5 and counts the header itself.
            int len = ((h[3] & 0x3) << 11) | (h[4] << 3) | (h[5] >> 5);
            int headerLength = (h[1] & 1) == 1 ? 7 : 9; // protection_absent
            // A length that leaves no payload is a false sync, so scanning resumes one byte later.
            if (len <= headerLength) { i = Sync(file, i + 1); continue; }
            if (i + len > file.Length) break; // truncated tail
            frames.Add(new Frame(i + headerLength, len - headerLength));
            i += len;
            if (i < file.Length && !IsSync(file, i)) i = Sync(file, i);
        }
        return frames;
    }

    private static bool IsSync(ReadOnlySpan<byte> f, int i)
        => i + 1 < f.Length && f[i] == 0xFF && (f[i + 1] & 0xF6) == 0xF0;

    private static int Sync(ReadOnlySpan<byte> f, int from)
    {
        for (int i = from; i + 1 < f.Length; i++)
            if (IsSync(f, i)) return i;
        return -1;
    }

    public readonly record struct Frame(int Offset, int Length);

    public sealed record Config(int ObjectType, int Rate, int Channels, byte[] SpecificConfig);
}
