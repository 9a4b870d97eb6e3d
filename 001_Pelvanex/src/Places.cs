/*
 * Reads transcript lines to tell whether the other side was heard both in the room and remotely,
 * and which of their lines begin a new stretch from one source.
 */
namespace Pelvanex;

public static class Places
{
    public static bool HeardBoth(IEnumerable<TranscriptLine> lines)
    {
        var room = false;
        var line = false;

        foreach (var transcriptLine in lines)
        {
            if (transcriptLine.Speaker == "them")
            {
                if (transcriptLine.Via == "room") room = true;
                else line = true;

                if (room && line) return true;
            }
        }

        return false;
    }

    public static HashSet<string> Starts(IEnumerable<TranscriptLine> lines) /* 每段换位置的第一句 */
    {
        var starts = new HashSet<string>();
        var seat = "\0";

        foreach (var transcriptLine in lines)
        {
            var place = transcriptLine.Speaker == "me" ? "me" : transcriptLine.Via;

            // The "\0" seed makes the first line not spoken by "me" a start, and a "me" line
            // resets the seat, so the next other line starts again.
            if (transcriptLine.Speaker != "me" && place != seat) starts.Add(transcriptLine.Id);

            seat = place;
        }

        return starts;
    }

    public static string Place(TranscriptLine l) => l.Via == "room" ? Strings.L("现场") : Strings.L("线上");
}
