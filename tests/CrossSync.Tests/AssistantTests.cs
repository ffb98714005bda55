/*
 * Runs the assistant's pieces against the models that the ModelHost fixture serves: streamed chat
 * and the model list, embeddings, provider errors, and the knowledge index with its semantic,
 * keyword and fallback status texts. It also checks the redactor, the create-query conversation
 * state and the secret store. AiKnowledgeService and AiSecretStore are singletons and keep their
 * files under the host's DataHome, so their state carries over between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObdeNix.CrossSync.AI.Chat;
using ObdeNix.CrossSync.AI.Contracts;
using ObdeNix.CrossSync.AI.Providers;
using ObdeNix.CrossSync.AI.Rag;
using ObdeNix.CrossSync.AI.Security;
using Xunit;

namespace CrossSync.Tests
{
    public class AssistantTests : IClassFixture<ModelHost>
    {
        private readonly ModelHost _host;
        /// <summary>
        /// One client serves every test, and each call takes its profile and key from the host.
        /// </summary>
        private readonly OpenAiCompatibleClient _client = new OpenAiCompatibleClient();

        public AssistantTests(ModelHost host)
        {
            _host = host;
        }

        [Fact]
        public async Task ChatStreamsTheAnswerAndEmbeddingsFollowTheWords()
        {
            var deltas = new List<string>();
            await _client.ChatAsync(_host.Profile("Chat", "chat-model"), ModelHost.Key,
                new List<AiChatRequestMessage> { new AiChatRequestMessage { Role = "user", Content = "Why did the orders query stop?" } },
                deltas.Add, CancellationToken.None);
            // More than one delta shows the answer arrived in pieces through the callback, not as
            // one block.
            Assert.True(deltas.Count > 1);
            Assert.Contains("Why did the orders query stop?", string.Concat(deltas));
            // The model list is expected in this exact order.
            Assert.Equal(new[] { "chat-model", "embed-model" }, await _client.GetModelsAsync(_host.Profile("Chat", "chat-model"), ModelHost.Key, CancellationToken.None));

            var vectors = await _client.EmbedAsync(_host.Profile("Embedding", "embed-model"), ModelHost.Key,
                new[] { "orders schedule", "mail trigger", "orders schedule" }, CancellationToken.None);
            Assert.Equal(3, vectors.Count);
            // The same text gives equal vectors and different text gives different ones, so the
            // embedding depends on the words.
            Assert.Equal(vectors[0], vectors[2]);
            Assert.NotEqual(vectors[0], vectors[1]);
        }

        [Fact]
        public async Task RefusedRequestsRaiseTheProviderStatus()
        {
            // A rejected key raises AiProviderException with the HTTP status, here 401.
            var wrongKey = await Assert.ThrowsAsync<AiProviderException>(() => _client.TestAsync(_host.Profile("Chat", "chat-model"), "wrong", CancellationToken.None));
            Assert.Equal(401, wrongKey.StatusCode);
            var unknownModel = await Assert.ThrowsAsync<AiProviderException>(() => _client.EmbedAsync(_host.Profile("Embedding", "none"), ModelHost.Key, new[] { "x" }, CancellationToken.None));
            Assert.Equal(404, unknownModel.StatusCode);
            // The 404 message names the model that was not found.
            Assert.Contains("none", unknownModel.Message);
        }

        [Fact]
        public async Task KnowledgeIndexIsBuiltFromTheDocsAndSearched()
        {
            // The corpus is written where the service reads its knowledge files, under the test's
            // base directory.
            string corpus = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AI", "Knowledge");
            Directory.CreateDirectory(corpus);
            File.WriteAllText(Path.Combine(corpus, "schedule.md"), "# Schedule\nA query runs on its schedule: daily, weekly or monthly, once or every N minutes.\n# Start\nPress Run to start the query now.");
            File.WriteAllText(Path.Combine(corpus, "trigger.md"), "# Mail trigger\nA trigger sends a mail after the sync.");
            File.WriteAllText(Path.Combine(corpus, "notes.txt"), "schedule schedule schedule");
            var embedding = _host.Profile("Embedding", "embed-model");
            var service = AiKnowledgeService.Instance;

            // Building with a Chat profile is refused with InvalidOperationException before any
            // index is written.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.BuildSemanticIndexAsync(_host.Profile("Chat", "chat-model"), ModelHost.Key, CancellationToken.None));
            await service.BuildSemanticIndexAsync(embedding, ModelHost.Key, CancellationToken.None);
            // The count of 3 agrees with one chunk per heading in the two .md files: two in
            // schedule.md and one in trigger.md.
            Assert.Equal("Semantic + keyword index ready (3 chunks)", service.Status);
            // The build saves its vectors on disk under DataHome.
            Assert.True(File.Exists(Path.Combine(_host.DataHome, "ObdeNix.CrossSync", "AI", "knowledge", "app-docs-v1", "vectors.bin")));

            var found = await service.SearchAsync("does the schedule run daily or weekly", embedding, ModelHost.Key, 2, CancellationToken.None);
            // After a search the status loses the chunk count.
            Assert.Equal("Semantic + keyword index ready", service.Status);
            // A citation reads "[file > heading]", and the best hit is the Schedule section.
            Assert.Equal("[schedule.md > Schedule]", found[0].Citation);
            // notes.txt, which only repeats "schedule", must not be among the two results.
            Assert.DoesNotContain(found, x => x.Source == "notes.txt");
            // Without the embedding profile the same index answers by keywords only.
            found = await service.SearchAsync("mail trigger", null, null, 1, CancellationToken.None);
            Assert.Equal("Keyword-only", service.Status);
            Assert.Equal("trigger.md", found.Single().Source);
            // The chat builds the index for its embedding profile when a search with it comes back
            // plain "Keyword-only" (none built with that model), not when the question can't be embedded.
            await service.SearchAsync("mail trigger", _host.Profile("Embedding", "chat-model"), ModelHost.Key, 1, CancellationToken.None);
            Assert.Equal("Keyword-only", service.Status);
            // The index exists for embed-model, but the wrong key stops the question from being
            // embedded, which gives the longer status.
            await service.SearchAsync("mail trigger", embedding, "wrong", 1, CancellationToken.None);
            Assert.Equal("Keyword-only (semantic index unavailable)", service.Status);
        }

        [Fact]
        public void RedactorHidesSecretsConnectionsAndLocalPaths()
        {
            string text = "Server=db01;User Id=sa;Password=p@ss word;Database=x Authorization: Bearer sk-123 api_key=abc "
                + "mongodb://user:pw@host:27017/db https://h/x?token=t1&a=1 C:\\data\\orders.csv";
            // "Server=db01;" is passed as a known connection string, so it is replaced by the
            // numbered [CONNECTION_1].
            string redacted = AiRedactor.Redact(text, null, new[] { "Server=db01;" });
            // Each secret value is replaced up to its delimiter: the password keeps going past its
            // space until the ";". After token= everything to the next space goes, "&a=1"
            // included, and the mongodb user and password are replaced while host and port stay.
            Assert.Equal("[CONNECTION_1]User Id=sa;Password=[REDACTED];Database=x Authorization: Bearer [REDACTED] api_key=[REDACTED] "
                + "mongodb://[REDACTED]@host:27017/db https://h/x?token=[REDACTED] [LOCAL_PATH]", redacted);
            // Passing the path with its space lets the whole "D:\My Files\x" become one
            // [LOCAL_PATH].
            Assert.Equal("see [LOCAL_PATH] now", AiRedactor.Redact("see D:\\My Files\\x now", "D:\\My Files\\x"));
        }

        [Fact]
        public void CreateQueryWithAFullDestinationFilePathCompletes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "out");
            var route = new AssistantQuestionRoute();
            route.CollectedInformation["SourceType"] = "CSV";
            route.CollectedInformation["SourceFilePath"] = Path.Combine(Path.GetTempPath(), "sales.csv");
            route.CollectedInformation["Columns"] = "Id, Name";
            route.CollectedInformation["DestinationType"] = "JSON";
            route.CollectedInformation["DestinationFilePath"] = Path.Combine(folder, "sales.json");
            var state = new CreateQueryConversationState();
            // Every fact the conversation needs is already in the route, so the first message
            // completes it.
            state.BeginOrContinue("Export sales.csv to JSON", null, null, route);
            Assert.True(state.IsComplete);
            // DestinationDirectory is taken as the folder of the full destination file path.
            Assert.Equal(folder, state.GetFact("DestinationDirectory"));
        }

        [Fact]
        public void SecretStoreKeepsChangesAcrossReads()
        {
            var store = AiSecretStore.Instance;
            store.ApplyChanges(new Dictionary<string, string> { { "a", "key-a" }, { "b", "key-b" } }, null);
            Assert.Equal("key-a", store.GetSecret("a"));
            // A value of only whitespace removes "a", and naming "b" in the second list removes it
            // too.
            store.ApplyChanges(new Dictionary<string, string> { { "a", " " } }, new[] { "b" });
            Assert.False(store.HasSecret("a"));
            Assert.Null(store.GetSecret("b"));
            // The secrets file on disk must not contain the plain text of any value that was
            // stored.
            Assert.DoesNotContain("key-", File.ReadAllText(Path.Combine(_host.DataHome, "ObdeNix.CrossSync", "ai-secrets.dat")));
        }
    }
}
