namespace Pelvanex;

/// <summary>What hears the meeting's words: the system loopback, the room microphone, or both.</summary>
public static class ListenSource
{
    /// <summary>
    /// These strings are the accepted values; Parse maps anything else, including null, to System.
    /// </summary>
    public const string System = "system";
    public const string Room   = "room";
    public const string Both   = "both";

    /// <summary>Anything other than <c>room</c> or <c>both</c> falls back to <c>system</c>.</summary>
    public static string Parse(string s) => s is Room or Both ? s : System;
}
