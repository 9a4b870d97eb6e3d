namespace Pelvanex;

using System;
using System.Text.Json;

/// Notes completions relayed through the signed-in relay, so there is nothing separate to store.
public sealed class RelayNotesModel : INotesModel
{
    RelayClient relay;
    public RelayNotesModel(RelayClient relay) => this.relay = relay;

    public bool Ready => relay.SignedIn;

    public async Task<string> Chat(string system, string user, int maxTokens, TimeSpan timeout)
    {
        // The timeout covers the whole relay call; disposal happens only after the await
        // completes.
        using var cts = new System.Threading.CancellationTokenSource(timeout);
        return await relay.NotesCompletion(system, user, maxTokens, true, cts.Token);
    }
}
