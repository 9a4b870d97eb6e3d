/*
 * Finds a session's saved system audio, chooses which file can be replayed, and measures how far
 * fed audio trails a spoken moment.
 */
namespace Pelvanex;

public static class Recording /* 录音文件在哪儿、离跟上了多远 */
{
    public static string SystemAudio(string sessionId) =>
        Path.Combine(Paths.Sessions, sessionId, "system.m4a");

    public static string Partial(string m4a) => Path.ChangeExtension(m4a, ".aac");

    /* 回看放哪一份：本机会话目录里的录音在就放它，不在就放 SourcePath 指向的原文件，都没有就不给放 */
    public static string? Playable(Session s)
    {
        var backup = SystemAudio(s.Id);

        if (File.Exists(backup)) return backup;

        var linked = s.SourcePath;

        return linked is { Length: > 0 } && File.Exists(linked) ? linked : null;
    }

    /* 说到的时刻比已喂进去的采样晚 1 秒以上时，返回落后了多少个采样；再近就算没落后 */
    public static int Behind(double at, long fed, int count)
    {
        // At a rate of 16000, with at 5.0, fed 48000 and count 16000, behind is 1.0 s, which
        // returns 16000 samples.
        var behind = at - (fed + count) / (double)Audio.Rate;

        return behind >= 1 ? (int)(behind * Audio.Rate) : 0;
    }
}
