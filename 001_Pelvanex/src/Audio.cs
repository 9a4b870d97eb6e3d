namespace Pelvanex;

/// <summary>The audio format the core works in.</summary>
public static class Audio
{
    /// <summary>Samples per second of every PCM buffer the core handles: 16 kHz mono.</summary>
    public const int Rate = 16000;
}
