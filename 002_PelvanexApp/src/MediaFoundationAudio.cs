using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Pelvanex.App;

/// The program's recordings: AAC through Media Foundation's encoder while a meeting is heard (ADTS
/// frames, readable even if the app stops half way), rewrapped into an .m4a once it ends. No WPF
/// here, so the tests can compile this file.
sealed class MediaFoundationAudio : IAudioFiles
{
    /// Samples in one AAC-LC frame.
    const int FrameSamples = 1024;
    const int BitRate = 48000;

    /// A writer that encodes the 16 kHz mono PCM it is given into ADTS frames in <paramref name="path" />;
    /// null when this Windows has no AAC encoder for it.
    public IAudioWriter? Open(string path)
    {
        var pcm = new WaveFormat(Audio.Rate, 16, 1);
        // The encoder may not take 16 kHz itself; then the PCM is resampled to a rate it takes.
        foreach (var rate in new[] { Audio.Rate, 44100, 48000 })
        {
            var type = MediaFoundationEncoder.SelectMediaType(AudioSubtypes.MFAudioFormat_AAC, new WaveFormat(rate, 16, 1), BitRate);
            if (type is null) continue;
            Log.Debug($"audio: recording AAC at {rate} Hz");
            return new Writer(path, type, pcm, rate);
        }
        Log.Debug("audio: no AAC encoder");
        return null;
    }

    /// Feeds the encoder from a queue of PCM on its own task; Close lets it finish the file.
    sealed class Writer : IAudioWriter, IWaveProvider
    {
        readonly Queue<byte[]> queue = new();
        readonly Task encoding;
        byte[]? partial;
        int partialAt;
        bool closed;

        public WaveFormat WaveFormat { get; }

        public Writer(string path, MediaType type, WaveFormat pcm, int rate)
        {
            WaveFormat = pcm;
            encoding = Task.Run(() =>
            {
                using var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                using var encoder = new MediaFoundationEncoder(type);
                IWaveProvider source = rate == pcm.SampleRate ? this : new MediaFoundationResampler(this, new WaveFormat(rate, 16, 1));
                try { encoder.Encode(file, source, TranscodeContainerTypes.MFTranscodeContainerType_ADTS); }
                finally { (source as IDisposable)?.Dispose(); }
            });
        }

        public void Write(ReadOnlySpan<short> pcm)
        {
            if (encoding.IsFaulted) throw new IOException("the encoder stopped", encoding.Exception?.InnerException);
            var bytes = MemoryMarshal.AsBytes(pcm).ToArray();
            lock (queue)
            {
                queue.Enqueue(bytes);
                Monitor.Pulse(queue);
            }
        }

        public void Close()
        {
            lock (queue)
            {
                closed = true;
                Monitor.Pulse(queue);
            }
            if (!encoding.Wait(TimeSpan.FromSeconds(30))) Log.Debug("audio: encoder still finishing");
            else if (encoding.IsFaulted) Log.Debug("audio: encoder failed " + encoding.Exception?.InnerException?.GetType().Name);
        }

        /// What the encoder reads: whatever PCM has come, waiting for some; nothing once closed and drained.
        public int Read(Span<byte> buffer)
        {
            lock (queue)
            {
                while (partial is null && queue.Count == 0 && !closed) Monitor.Wait(queue);
                if (partial is null)
                {
                    if (queue.Count == 0) return 0;
                    partial = queue.Dequeue();
                    partialAt = 0;
                }
                var n = Math.Min(buffer.Length, partial.Length - partialAt);
                partial.AsSpan(partialAt, n).CopyTo(buffer);
                partialAt += n;
                if (partialAt == partial.Length) partial = null;
                return n;
            }
        }
    }

    /// The ADTS recording as an .m4a with one AAC track, frames copied as they are; only those that
    /// start before <paramref name="until" /> seconds when it is given. False, with no <paramref name="to" /> left, when it cannot.
    public bool Rewrap(string from, string to, double? until)
    {
        var temp = to + ".tmp";
        try
        {
            var adts = File.ReadAllBytes(from);
            if (Adts.Read(adts) is not { } config) return false;
            var frames = Adts.Frames(adts);
            if (until is { } end)
                frames = frames.TakeWhile((_, i) => (double)i * FrameSamples / config.Rate < end).ToList();
            if (frames.Count == 0) return false;
            File.WriteAllBytes(temp, Mp4(adts, frames, config));
            File.Move(temp, to, overwrite: true);
            Log.Debug($"audio: rewrapped {frames.Count} frames");
            return true;
        }
        catch (Exception e)
        {
            Log.Debug("audio: rewrap failed " + e.GetType().Name);
            return false;
        }
        finally
        {
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    /// ftyp, moov (one sound track, every frame one sample, all in one chunk), then mdat.
    static byte[] Mp4(byte[] adts, List<Adts.Frame> frames, Adts.Config config)
    {
        uint rate = (uint)config.Rate, count = (uint)frames.Count, duration = count * FrameSamples;
        var ftyp = Box("ftyp", Ascii("M4A "), U32(0), Ascii("M4A "), Ascii("mp42"), Ascii("isom"));
        var esds = Full("esds", 0, Descriptor(0x03, U16(1), [0],
            Descriptor(0x04, [0x40, 0x15], U24(1536), U32(BitRate), U32(BitRate), Descriptor(0x05, config.SpecificConfig)),
            Descriptor(0x06, [0x02])));
        var mp4a = Box("mp4a", new byte[6], U16(1), new byte[8], U16((ushort)config.Channels), U16(16), U32(0), U32(rate << 16), esds);
        byte[] Moov(uint dataAt) => Box("moov",
            Full("mvhd", 0, U32(0), U32(0), U32(rate), U32(duration), U32(0x00010000), U16(0x0100), new byte[10], Matrix(), new byte[24], U32(2)),
            Box("trak",
                Full("tkhd", 7, U32(0), U32(0), U32(1), U32(0), U32(duration), new byte[8], U16(0), U16(0), U16(0x0100), U16(0), Matrix(), U32(0), U32(0)),
                Box("mdia",
                    Full("mdhd", 0, U32(0), U32(0), U32(rate), U32(duration), U16(0x55C4), U16(0)),
                    Full("hdlr", 0, U32(0), Ascii("soun"), new byte[12], Ascii("SoundHandler\0")),
                    Box("minf",
                        Full("smhd", 0, U16(0), U16(0)),
                        Box("dinf", Full("dref", 0, U32(1), Full("url ", 1))),
                        Box("stbl",
                            Full("stsd", 0, U32(1), mp4a),
                            Full("stts", 0, U32(1), U32(count), U32(FrameSamples)),
                            Full("stsc", 0, U32(1), U32(1), U32(count), U32(1)),
                            Full("stsz", 0, U32(0), U32(count), [.. frames.SelectMany(f => U32((uint)f.Length))]),
                            Full("stco", 0, U32(1), U32(dataAt)))))));
        var moovSize = Moov(0).Length;
        var data = new MemoryStream();
        foreach (var f in frames) data.Write(adts, f.Offset, f.Length);
        var mdat = Box("mdat", data.ToArray());
        return [.. ftyp, .. Moov((uint)(ftyp.Length + moovSize + 8)), .. mdat];
    }

    static byte[] Box(string type, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        return [.. U32((uint)body.Length + 8), .. Ascii(type), .. body];
    }

    static byte[] Full(string type, uint flags, params byte[][] parts) => Box(type, [U32(flags), .. parts]);

    /// An MPEG-4 descriptor: tag, one-byte length, body.
    static byte[] Descriptor(byte tag, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        return [tag, (byte)body.Length, .. body];
    }

    static byte[] Matrix() => [.. U32(0x00010000), .. U32(0), .. U32(0), .. U32(0), .. U32(0x00010000), .. U32(0), .. U32(0), .. U32(0), .. U32(0x40000000)];
    static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
    static byte[] U16(ushort v) => [(byte)(v >> 8), (byte)v];
    static byte[] U24(uint v) => [(byte)(v >> 16), (byte)(v >> 8), (byte)v];
    static byte[] U32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
