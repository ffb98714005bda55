using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ObdeNix.CrossSync.AI.Models;
using ObdeNix.CrossSync.AI.Providers;

namespace ObdeNix.CrossSync.AI.Contracts
{
    // Tests a provider profile with its API key.
    public interface IAiProviderTester
    {
        Task TestAsync(AiProviderProfileModel profile, string apiKey, CancellationToken cancellationToken);
    }

    // Streams chat completions, reporting each delta.
    public interface IChatModelClient
    {
        /// <summary>
        /// onDelta is called once for each streamed text fragment. The task completes when the
        /// stream ends or is cancelled.
        /// </summary>
        Task ChatAsync(AiProviderProfileModel profile, string apiKey,
            IList<AiChatRequestMessage> messages, Action<string> onDelta, CancellationToken cancellationToken);
    }

    // Embeds text inputs into vectors.
    public interface IEmbeddingModelClient
    {
        /// <summary>
        /// Returns one vector per input.
        /// </summary>
        Task<List<float[]>> EmbedAsync(AiProviderProfileModel profile, string apiKey,
            IList<string> inputs, CancellationToken cancellationToken);
    }
}
