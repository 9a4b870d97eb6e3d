namespace Pelvanex;

using System.Text.Json.Nodes;

/// <summary>
/// The live audio protocol, the part of it that can be right or wrong without a socket.
/// </summary>
public static class LiveProtocol
{
    public const int CaptureRate = 16000;
    public const int PlaybackRate = 24000;
    public const int ChunkSamples = 1600;

    /// <summary>The target language is set once, at session start, service side.</summary>
    public static string SetupMessage(string model, string target)
    {
        return new JsonObject
        {
            ["setup"] = new JsonObject
            {
                ["model"] = "models/" + model,
                ["generationConfig"] = new JsonObject
                {
                    ["responseModalities"] = new JsonArray("AUDIO"),
                    ["translationConfig"] = new JsonObject
                    {
                        ["targetLanguageCode"] = target,
                        ["echoTargetLanguage"] = false
                    }
                },
                ["inputAudioTranscription"] = new JsonObject(),
                ["outputAudioTranscription"] = new JsonObject()
            }
        }.ToJsonString();
    }

    /// <summary>Captioning instead of translation.</summary>
    public static string CaptionSetupMessage(string model)
    {
        return new JsonObject
        {
            ["setup"] = new JsonObject
            {
                ["model"] = "models/" + model,
                ["generationConfig"] = new JsonObject { ["responseModalities"] = new JsonArray("TEXT") },
                ["inputAudioTranscription"] = new JsonObject { ["mode"] = "VERBATIM" }
            }
        }.ToJsonString();
    }

    public static string AudioMessage(ReadOnlySpan<float> samples)
    {
        return new JsonObject
        {
            ["realtimeInput"] = new JsonObject
            {
                ["audio"] = new JsonObject
                {
                    ["mimeType"] = $"audio/pcm;rate={CaptureRate}",
                    ["data"] = Convert.ToBase64String(Pcm16(samples))
                }
            }
        }.ToJsonString();
    }

    public const string AudioStreamEndMessage = "{\"realtimeInput\":{\"audioStreamEnd\":true}}";

    /// <summary>
    /// How long a connection is given to get from the socket opening to setupComplete.
    /// </summary>
    public static readonly TimeSpan EstablishTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How far before its deadline a connection is cut off.
    /// </summary>
    public static readonly TimeSpan ExpiryHeadroom = TimeSpan.FromSeconds(120);

    /// <summary>
    /// The token rides the query as access_token, after any query the URL already has.
    /// </summary>
    public static Uri ConnectUrl(Uri wsUrl, string token)
    {
        var builder = new UriBuilder(wsUrl);
        var query = builder.Query.TrimStart('?');
        // An existing query is kept. For example, "?v=1" becomes "v=1&access_token=..." and a bare
        // URL gets "access_token=..." alone.
        builder.Query = ($"{query}{(query.Length > 0 ? "&" : "")}access_token={Uri.EscapeDataString(token)}");
        return builder.Uri;
    }

    /// <summary>16-bit little-endian, the format the service expects.</summary>
    public static byte[] Pcm16(ReadOnlySpan<float> samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            float s = Math.Clamp(samples[i], -1f, 1f);
            // Negative values scale by 32768 and positive by 32767, so -1 maps to -32768 and 1 to
            // 32767 without overflowing a short.
            var v = (short)(s < 0 ? s * 32768f : s * 32767f);
            // Low byte first, since the format is little-endian.
            pcm[2 * i] = (byte)v;
            pcm[2 * i + 1] = (byte)(v >> 8);
        }

        return pcm;
    }

    public static float[] Floats(ReadOnlySpan<byte> pcm16)
    {
        // An odd trailing byte is dropped.
        var samples = new float[pcm16.Length / 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // This is divided by 32768 whatever the sign, so -32768 gives exactly -1 and 32767
            // gives just under 1.
            samples[i] = (short)(pcm16[2 * i] | (pcm16[2 * i + 1] << 8)) / 32768f;
        }

        return samples;
    }

    /// <summary>Null for anything that is not JSON, so a stray frame is skipped rather than fatal.</summary>
    /// <param name="captions">Read inputTranscription as a caption, not as an aligned source half of a translation.</param>
    public static ServerMessage Parse(string text, bool captions, bool wantsAudio = true)
    {
        JsonNode node;
        try
        {
            node = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }

        if (node is not JsonObject)
        {
            return null;
        }

        var setup = node["setupComplete"] != null;

        // goAway announces that the server is about to close the connection.
        if (node["goAway"] != null)
        {
            // A goAway message is reported on its own. Any serverContent in the same message is
            // not read.
            return new ServerMessage { SetupComplete = setup, GoAway = true };
        }

        if (node["serverContent"] is not JsonObject content)
        {
            // Messages without serverContent, such as setupComplete, carry only the flags.
            return new ServerMessage { SetupComplete = setup };
        }

        if (captions)
        {
            // Interim is the line still being spoken, Caption the finished one.
            return new ServerMessage
            {
                SetupComplete = setup,
                Interim = NonEmpty(content["interimInputTranscription"]?["text"]),
                Caption = NonEmpty(content["inputTranscription"]?["text"])
            };
        }

        // Source stays null when there is no input text, rather than holding an empty pair.
        var source = NonEmpty(content["inputTranscription"]?["text"]) is { } src
            ? (Text: src, Done: Flag(content["inputTranscription"]?["finished"]))
            : ((string Text, bool Done)?)null;

        var translation = new List<(string, bool)>();
        var dst = NonEmpty(content["outputTranscription"]?["text"]);
        if (dst != null)
        {
            translation.Add((dst, Flag(content["outputTranscription"]?["finished"])));
        }

        var audio = new List<float[]>();
        string audioMime = null;
        foreach (var part in content["modelTurn"]?["parts"] as JsonArray ?? new JsonArray())
        {
            // Text from modelTurn parts only counts as translation when outputTranscription is
            // missing, so the same translation is never taken twice. Such text is never marked
            // finished.
            if (dst == null && NonEmpty(part?["text"]) is { } partText)
            {
                translation.Add((partText, false));
            }

            if (!wantsAudio)
            {
                continue;
            }

            if (part?["inlineData"] is not JsonObject data)
            {
                continue;
            }

            // Parts without a mimeType are taken as PCM. Anything other than audio/pcm is skipped.
            var mime = NonEmpty(data["mimeType"]) ?? "audio/pcm";
            if (!mime.StartsWith("audio/pcm"))
            {
                continue;
            }

            if (NonEmpty(data["data"]) is not { } b64)
            {
                continue;
            }

            try
            {
                audio.Add(Floats(Convert.FromBase64String(b64)));
            }
            catch (FormatException)
            {
                // Bad base64 drops only that part. The rest of the message is still used.
                continue;
            }

            // AudioMime is set only after a part decodes, and the last good part's type wins.
            audioMime = mime;
        }

        return new ServerMessage
        {
            SetupComplete = setup,
            Source = source,
            Translation = translation,
            Audio = audio,
            AudioMime = audioMime,
            Interrupted = Flag(content["interrupted"]),
            TurnComplete = Flag(content["turnComplete"])
        };
    }

    /// <summary>
    /// Non-string values, nulls and empty strings all come out null.
    /// </summary>
    private static string NonEmpty(JsonNode n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>
    /// A missing flag or one that is not a boolean counts as false.
    /// </summary>
    private static bool Flag(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>Everything parsed from one WebSocket message.</summary>
    public sealed record ServerMessage
    {
        /// <summary>The server has accepted the setup message.</summary>
        public bool SetupComplete { get; init; }

        /// <summary>The server has announced that it will close the connection.</summary>
        public bool GoAway { get; init; }

        public (string Text, bool Done)? Source { get; init; }

        public List<(string Text, bool Done)> Translation
        {
            get;
            init;
        } = [];

        public List<float[]> Audio
        {
            get;
            init;
        } = [];

        public string AudioMime { get; init; }

        /// <summary>In captioning the fragment still being spoken, never committed.</summary>
        public string Interim { get; init; }

        /// <summary>In captioning the finished line.</summary>
        public string Caption { get; init; }

        public bool Interrupted { get; init; }

        public bool TurnComplete { get; init; }
    }
}
