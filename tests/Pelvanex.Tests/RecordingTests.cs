/*
 * Builds ADTS audio in memory and places it at the partial path of a session's system-audio
 * recording. It then ends the session and inspects the MP4 boxes of what the store produced.
 * Meeting sets up the store, the raw file and a task that completes on the store's Changed event
 * for that session. Each test awaits that task before it reads any file.
 */
using System.Buffers.Binary;
using System.Text;
using Pelvanex.App;

namespace Pelvanex.Tests;

public class RecordingTests
{
    /// ADTS frames of AAC-LC, 16 kHz mono, each with a payload of its own bytes.
    static byte[] AdtsFile(int frames)
    {
        var file = new List<byte>();
        for (var i = 0; i < frames; i++)
        {
            // Payload sizes cycle from 20 to 26 bytes, and each byte is offset by the frame index,
            // so frame 3 is 23 bytes 3, 4, 5 and so on; because frames differ, a wrong cut or
            // reordering shows up in the byte comparison.
            var payload = Enumerable.Range(0, 20 + i % 7).Select(b => (byte)(i + b)).ToArray();
            var length = payload.Length + 7;
            // A 7-byte ADTS header without CRC: profile LC, sampling index 8 (16 kHz) and channel
            // configuration 1. The 13-bit frame length includes the header and is split over three
            // bytes: a 20-byte payload gives 27, so bytes 3 to 5 are 0x40, 0x03 and 0x7F.
            file.AddRange([0xFF, 0xF1, (1 << 6) | (8 << 2), (byte)((1 << 6) | (length >> 11)), (byte)(length >> 3), (byte)(((length & 7) << 5) | 0x1F), 0xFC]);
            file.AddRange(payload);
        }
        return [.. file];
    }

    /// The body of the first box of this type, found by its name.
    static ReadOnlySpan<byte> BoxBody(byte[] mp4, string type)
    {
        // The first occurrence of the four type letters anywhere in the file is taken. A box's
        // 32-bit big-endian size sits just before its type and counts the 8-byte header, so the
        // body starts at at + 4 and is size - 8 bytes long.
        var at = mp4.AsSpan().IndexOf(Encoding.ASCII.GetBytes(type));
        Assert.True(at >= 4, type + " missing");
        return mp4.AsSpan(at + 4, (int)BinaryPrimitives.ReadUInt32BigEndian(mp4.AsSpan(at - 4)) - 8);
    }

    static (SessionStore Store, Session Session, string Raw, Task Finished) Meeting(byte[] recording, int minute)
    {
        // Joined as Controller.Launch joins them.
        var store = new SessionStore { Audio = new MediaFoundationAudio() };
        // Each test passes its own minute, so the two meetings start at different times.
        var s = store.Begin(new DateTimeOffset(2026, 4, 1, 9, minute, 0, TimeSpan.Zero));
        store.Append(s.Id, new TranscriptLine { Id = "h1-g", Src = "Hello.", T = 0.5 });
        // The raw bytes go to the partial path that Recording derives from the session's
        // system-audio path; its folder may not exist yet in the test data folder.
        var raw = Recording.Partial(Recording.SystemAudio(s.Id));
        Directory.CreateDirectory(Path.GetDirectoryName(raw)!);
        File.WriteAllBytes(raw, recording);
        var finished = new TaskCompletionSource();
        // Completes on the first Changed event for this session; TrySetResult ignores any later
        // ones.
        store.Changed += id => { if (id == s.Id) finished.TrySetResult(); };
        return (store, s, raw, finished.Task);
    }

    [Fact]
    public async Task A_meeting_end_rewraps_its_recording_into_an_m4a_cut_at_the_end()
    {
        var (store, s, raw, finished) = Meeting(AdtsFile(40), 1);

        // Ending 1 s after the start sets where the recording is cut.
        store.End(s.Id, s.StartedAt.AddSeconds(1));
        await finished.WaitAsync(TimeSpan.FromSeconds(10));

        var m4a = File.ReadAllBytes(Recording.SystemAudio(s.Id));
        Assert.False(File.Exists(raw));
        // Frames start every 1024 / 16000 s: those starting before 1 s are the first 16.
        var stsz = BoxBody(m4a, "stsz");
        // The stsz body holds 4 bytes of version and flags and 4 of fixed sample size, then the
        // sample count at offset 8.
        Assert.Equal(16u, BinaryPrimitives.ReadUInt32BigEndian(stsz[8..]));
        var mdhd = BoxBody(m4a, "mdhd");
        // In a version-0 mdhd the timescale at 12 is the sample rate, and the duration at 16 is 16
        // frames × 1024 samples = 16384.
        Assert.Equal(16000u, BinaryPrimitives.ReadUInt32BigEndian(mdhd[12..]));
        Assert.Equal(16u * 1024, BinaryPrimitives.ReadUInt32BigEndian(mdhd[16..]));
        var source = AdtsFile(40);
        // The expected media data is the bytes of the first 16 frames, as Adts.Frames delimits
        // them in the source, joined in order.
        var kept = Adts.Frames(source).Take(16).SelectMany(f => source.Skip(f.Offset).Take(f.Length)).ToArray();
        Assert.Equal(kept, ChunkData(m4a, kept.Length));
        // The AudioSpecificConfig: AAC-LC, 16 kHz, mono.
        Assert.Equal([0x14, 0x08], BoxBody(m4a, "esds").ToArray()[^5..^3]);
    }

    /// The bytes stco points at, as a player reads them.
    static byte[] ChunkData(byte[] mp4, int length)
    {
        var stco = BoxBody(mp4, "stco");
        // The stco body holds version and flags, then an entry count, then the first chunk offset
        // at 8; reading length bytes from there expects all kept frames in one run.
        var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(stco[8..]);
        return mp4.AsSpan(offset, length).ToArray();
    }

    [Fact]
    public async Task A_recording_with_no_adts_frames_is_refused_and_left_for_later()
    {
        // ASCII text has no 0xFF byte, so no ADTS sync word and no frame can be found.
        var (store, s, raw, finished) = Meeting(Encoding.ASCII.GetBytes("not an AAC stream at all"), 2);

        store.End(s.Id, s.StartedAt.AddSeconds(1));
        // Changed still fires for this session when the conversion is refused, so the wait does
        // not time out.
        await finished.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(File.Exists(Recording.SystemAudio(s.Id)));
        // Neither the m4a nor a file with .tmp appended is left, and the raw recording stays where
        // it was.
        Assert.False(File.Exists(Recording.SystemAudio(s.Id) + ".tmp"));
        Assert.True(File.Exists(raw));
    }
}
