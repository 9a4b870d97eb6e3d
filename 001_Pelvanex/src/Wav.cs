/*
 * Writes mono 16-bit PCM as a WAV with a 44-byte header, and reads a WAV by walking its RIFF
 * chunks. "fmt " sets channels and rate, and the first "data" chunk is averaged across channels
 * into mono doubles, then box-averaged to Audio.Rate. If "data" comes before "fmt ", the defaults
 * of one channel at 16000 Hz are used.
 */
namespace Pelvanex;

// WAV encoding and decoding, plus a simple resampler to 16 kHz mono.
using System;
using System.IO;
using System.Linq;

public static class Wav
{
    public static byte[] Bytes(short[] pcm, int rate = Audio.Rate)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // The RIFF size counts everything after this field: 36 header bytes plus two bytes per
        // sample.
        bw.Write("RIFF"u8); bw.Write(36 + pcm.Length * 2);
        bw.Write("WAVEfmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write("data"u8); bw.Write(pcm.Length * 2);
        foreach (var s in pcm) bw.Write(s);
        bw.Flush();
        return ms.ToArray();
    }

    public static short[] Read(string path)
    {
        using var br = new BinaryReader(File.OpenRead(path));
        if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a WAV");
        br.ReadInt32();
        if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAV");
        int channels = 1, rate = 16000, bits = 16;
        while (br.BaseStream.Position < br.BaseStream.Length)
        {
            var tag = new string(br.ReadChars(4));
            int size = br.ReadInt32();
            if (tag == "fmt ")
            {
                if (size < 0) throw new InvalidDataException("bad chunk size");
                short format = br.ReadInt16();
                channels = br.ReadInt16(); rate = br.ReadInt32(); br.ReadInt32(); br.ReadInt16();
                bits = br.ReadInt16();
                if (size > 16) br.BaseStream.Seek(size - 16, SeekOrigin.Current);
                // Accepts format tag 1 (PCM) or 0xFFFE (extensible), and only at 16 bits per
                // sample.
                if (format != 1 && format != unchecked((short)0xFFFE) || bits != 16)
                    throw new InvalidDataException("only 16-bit PCM WAV"); // float/other is not converted
                if (channels < 1 || rate <= 0)
                    throw new InvalidDataException("bad WAV format");
            }
            else if (tag == "data")
            {
                long remaining = Math.Max(0, br.BaseStream.Length - br.BaseStream.Position);
                // The size is read as signed, so the uint cast turns values above int.MaxValue,
                // such as 0xFFFFFFFF, into their unsigned length. That length is then clamped to
                // the bytes actually left in the file.
                long dataBytes = Math.Min((uint)size, remaining);
                // A trailing partial frame is dropped.
                int frames = (int)(dataBytes / 2 / channels);
                var mono = new double[frames];
                for (int n = 0; n < frames; n++)
                {
                    double acc = 0;
                    for (int c = 0; c < channels; c++) acc += br.ReadInt16();
                    mono[n] = acc / channels;
                }
                return Resample(mono, rate);
            }
            else
            {
                if (size < 0) throw new InvalidDataException("bad chunk size");
                // RIFF chunks are padded to even length, so an odd size skips one extra byte.
                br.BaseStream.Seek((long)size + (size & 1), SeekOrigin.Current);
            }
        }
        throw new InvalidDataException("no data chunk");
    }

    /// Box-average resample of mono samples to 16 kHz. Adequate for VAD/test material.
    public static short[] Resample(double[] mono, int rate)
    {
        if (rate == Audio.Rate) return mono.Select(x => (short)Math.Clamp(x, short.MinValue, short.MaxValue)).ToArray();
        // This is the window width in input samples. With Audio.Rate at 16 kHz it is 3 at 48000 Hz
        // and 2 at 44100 Hz. For any rate below Audio.Rate it is 1, so output repeats input
        // samples.
        int ratio = Math.Max(1, rate / Audio.Rate);
        // long arithmetic keeps the length times Audio.Rate from overflowing.
        int outLen = (int)(mono.Length * (long)Audio.Rate / rate);
        var out16 = new short[outLen];
        for (int i = 0; i < outLen; i++)
        {
            // Start of the window for output i. At 44100 Hz, i = 1 starts at sample 2 and averages
            // samples 2 and 3, while i = 2 starts at 5, so sample 4 is skipped.
            int s = (int)((long)i * rate / Audio.Rate);
            int e = Math.Min(mono.Length, s + ratio);
            double sum = 0;
            for (int j = s; j < e; j++) sum += mono[j];
            out16[i] = (short)Math.Clamp(sum / Math.Max(1, e - s), short.MinValue, short.MaxValue);
        }
        return out16;
    }
}
