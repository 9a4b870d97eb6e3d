// A stand-in for the live model behind the relay's translation sessions. It cannot recognise or
// translate speech: it cuts the 16 kHz audio it is sent into turns by level, and for each turn says
// what it measured, the turn's length. A translation leg also gets that text marked with its target
// language, and the turn's own audio back at 24 kHz as the model's voice.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Pelvanex.Relay;

sealed class Live(WebSocket socket)
{
    const int Rate = 16000, VoiceRate = 24000;
    /// <summary>20 ms frames, each speech or quiet by its level.</summary>
    const int Frame = Rate / 50;
    const double SpeechLevel = 0.01;
    /// <summary>About 0.6 s of quiet ends a turn.</summary>
    const int QuietEnds = Rate * 6 / 10;

    /// <summary>Null until setup; empty for a caption leg, else the translation's target language.</summary>
    string? target;
    readonly List<short> turn = [];
    readonly List<short> frame = [];
    int quiet;

    /// <summary>The text as the stand-in "translates" it: marked with the target language's code.</summary>
    public static string Marked(string target, string text) => $"{target}: {text}";

    public async Task Run(CancellationToken ct)
    {
        var buffer = new byte[65536];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                await Handle(JsonNode.Parse(text), ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
    }

    async Task Handle(JsonNode? message, CancellationToken ct)
    {
        if (message?["setup"] is { } setup)
        {
            target = setup["generationConfig"]?["translationConfig"]?["targetLanguageCode"]?.GetValue<string>() ?? "";
            await Say(new JsonObject { ["setupComplete"] = new JsonObject() }, ct);
            return;
        }
        if (target is null || message?["realtimeInput"] is not { } input) return;
        if (input["audio"]?["data"]?.GetValue<string>() is { } data)
        {
            var pcm = Convert.FromBase64String(data);
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                frame.Add((short)(pcm[i] | pcm[i + 1] << 8));
                if (frame.Count == Frame) await Heard(ct);
            }
        }
        if (input["audioStreamEnd"]?.GetValue<bool>() == true && turn.Count > 0) await EndTurn(ct);
    }

    /// <summary>One frame: speech starts or extends the turn; quiet extends a turn under way, and ends it once long enough.</summary>
    async Task Heard(CancellationToken ct)
    {
        var speech = Math.Sqrt(frame.Average(s => (double)s * s)) / 32768 >= SpeechLevel;
        if (speech || turn.Count > 0)
        {
            turn.AddRange(frame);
            quiet = speech ? 0 : quiet + frame.Count;
        }
        frame.Clear();
        if (quiet >= QuietEnds) await EndTurn(ct);
    }

    async Task EndTurn(CancellationToken ct)
    {
        var spoken = turn.GetRange(0, turn.Count - quiet).ToArray();
        turn.Clear();
        quiet = 0;
        var heard = ((double)spoken.Length / Rate).ToString("0.0", CultureInfo.InvariantCulture) + " s of speech";
        if (target is "")
        {
            await Say(Content(new JsonObject { ["inputTranscription"] = new JsonObject { ["text"] = heard } }), ct);
            return;
        }
        await Say(Content(new JsonObject { ["inputTranscription"] = new JsonObject { ["text"] = heard, ["finished"] = true } }), ct);
        await Say(Content(new JsonObject
        {
            ["outputTranscription"] = new JsonObject { ["text"] = Marked(target!, heard), ["finished"] = true },
        }), ct);
        await Say(Content(new JsonObject
        {
            ["modelTurn"] = new JsonObject
            {
                ["parts"] = new JsonArray(new JsonObject
                {
                    ["inlineData"] = new JsonObject
                    {
                        ["mimeType"] = $"audio/pcm;rate={VoiceRate}",
                        ["data"] = Convert.ToBase64String(Voice(spoken)),
                    },
                }),
            },
        }), ct);
        await Say(Content(new JsonObject { ["turnComplete"] = true }), ct);
    }

    /// <summary>The turn at 24 kHz, 16-bit little-endian, by linear interpolation.</summary>
    static byte[] Voice(short[] spoken)
    {
        var count = (int)((long)spoken.Length * VoiceRate / Rate);
        var pcm = new byte[count * 2];
        for (var i = 0; i < count; i++)
        {
            var at = (double)i * Rate / VoiceRate;
            var j = (int)at;
            var next = Math.Min(j + 1, spoken.Length - 1);
            var v = (short)(spoken[j] + (spoken[next] - spoken[j]) * (at - j));
            pcm[2 * i] = (byte)v;
            pcm[2 * i + 1] = (byte)(v >> 8);
        }
        return pcm;
    }

    static JsonObject Content(JsonObject content) => new() { ["serverContent"] = content };

    Task Say(JsonNode message, CancellationToken ct) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ct);
}
