/*
 * Builds and queries a local retrieval index over the Markdown and JSON documents found beside the
 * executable. LoadCorpus splits each document into heading-scoped chunks keyed by a content hash.
 * EnsureKeywordIndexAsync and BuildSemanticIndexAsync persist those chunks, a term-count file and,
 * for the semantic build, embedding vectors, and write the manifest last; its corpus hash and file
 * checksums let later calls detect staleness. SearchAsync refreshes the keyword index, scores
 * every stored chunk by weighted term overlap, and blends in cosine similarity when the manifest's
 * vectors match the given embedding profile. One semaphore serializes the two builders, and
 * _status holds a text summary of the last outcome.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.AI.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeNix.CrossSync.AI.Rag
{
    /// <summary>
    /// One retrievable piece of a corpus document. Hash is derived from source, section and text in
    /// Flush, so it identifies the chunk's content and keys its embedding vector.
    /// </summary>
    public class KnowledgeChunk
    {
        public string Hash { get; set; }
        public string Source { get; set; }
        public string Section { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Score is per-search state set by SearchAsync and is not written to chunks.jsonl.
        /// </summary>
        [JsonIgnore]
        public double Score { get; set; }
        /// <summary>
        /// Produces text such as [setup.md &gt; Installation] from the file name and heading.
        /// </summary>
        public string Citation
        {
            get { return "[" + Source + " > " + Section + "]"; }
        }
    }

    /// <summary>
    /// Records what the index files were built from. Only Version 1 is accepted. VectorDimension 0
    /// marks a keyword-only build, and the two checksums are Base64 SHA-256 of chunks.jsonl and
    /// vectors.bin.
    /// </summary>
    internal class KnowledgeManifest
    {
        public int Version { get; set; }
        public string CorpusHash { get; set; }
        public string EmbeddingProfileId { get; set; }
        public string EmbeddingModel { get; set; }
        public int VectorDimension { get; set; }
        public string ChunksChecksum { get; set; }
        public string VectorsChecksum { get; set; }
    }

    public sealed class AiKnowledgeService
    {
        /// <summary>
        /// Lazy creates one process-wide instance on the first access to Instance.
        /// </summary>
        private static readonly Lazy<AiKnowledgeService> Current = new Lazy<AiKnowledgeService>(() => new AiKnowledgeService());
        /// <summary>
        /// Allows one index build or check at a time, so two callers never write the same fixed
        /// .tmp files concurrently.
        /// </summary>
        private readonly SemaphoreSlim _indexLock = new SemaphoreSlim(1, 1);
        private readonly string _knowledgePath;
        private readonly string _chunksPath;
        private readonly string _vectorsPath;
        private readonly string _manifestPath;
        private readonly string _keywordPath;
        private string _status = "Not indexed";

        public static AiKnowledgeService Instance { get { return Current.Value; } }
        public string Status { get { return _status; } }

        private AiKnowledgeService()
        {
            // Index files live in a per-user folder under local application data, unlike the
            // corpus.
            _knowledgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdeNix.CrossSync", "AI", "knowledge", "app-docs-v1");
            _chunksPath = Path.Combine(_knowledgePath, "chunks.jsonl");
            _vectorsPath = Path.Combine(_knowledgePath, "vectors.bin");
            _manifestPath = Path.Combine(_knowledgePath, "manifest.json");
            _keywordPath = Path.Combine(_knowledgePath, "keyword-index.json");
        }

        /// <summary>
        /// Rebuilds chunks.jsonl, keyword-index.json and the manifest only when the corpus or the
        /// chunks file no longer matches the manifest; otherwise it only refreshes _status.
        /// </summary>
        public async Task EnsureKeywordIndexAsync(CancellationToken cancellationToken)
        {
            await _indexLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var chunks = await Task.Run(delegate { return LoadCorpus(); }, cancellationToken).ConfigureAwait(false);
                // Joining chunk hashes in corpus order means that an added, removed, edited or
                // reordered chunk changes corpusHash.
                string corpusHash = Hash(string.Join("|", chunks.Select(delegate(KnowledgeChunk x) { return x.Hash; })));
                KnowledgeManifest manifest = LoadManifest();
                // The keyword-index file is only checked for existence, while chunks.jsonl is also
                // compared by checksum, so editing it by hand forces a rebuild.
                if (manifest != null && manifest.Version == 1 && manifest.CorpusHash == corpusHash
                    && File.Exists(_chunksPath) && File.Exists(_keywordPath) && manifest.ChunksChecksum == FileChecksum(_chunksPath))
                {
                    _status = manifest.VectorDimension > 0 ? "Semantic + keyword index ready" : "Keyword index ready";
                    return;
                }
                Directory.CreateDirectory(_knowledgePath);
                SaveChunks(chunks);
                SaveKeywordIndex(chunks);
                // The new manifest records no embedding profile or vector checksum and has
                // VectorDimension 0, so after a corpus change SearchAsync skips semantic scoring
                // until BuildSemanticIndexAsync runs again.
                SaveManifest(new KnowledgeManifest
                {
                    Version = 1,
                    CorpusHash = corpusHash,
                    VectorDimension = 0,
                    ChunksChecksum = FileChecksum(_chunksPath)
                });
                _status = "Keyword index ready (" + chunks.Count + " chunks)";
            }
            finally { _indexLock.Release(); }
        }

        /// <summary>
        /// Embeds every corpus chunk with the given profile and reuses vectors from the previous
        /// build where they still match. It then rewrites all index files and the manifest.
        /// </summary>
        public async Task BuildSemanticIndexAsync(AiProviderProfileModel profile, string apiKey, CancellationToken cancellationToken)
        {
            // Checked before taking the lock, so a wrong profile type fails without waiting.
            if (profile == null || profile.Type != "Embedding")
            {
                throw new InvalidOperationException("Please select an embedding provider profile.");
            }
            await _indexLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                _status = "Building semantic index...";
                Directory.CreateDirectory(_knowledgePath);
                var chunks = await Task.Run(delegate { return LoadCorpus(); }, cancellationToken).ConfigureAwait(false);
                var oldVectors = LoadReusableVectors(profile);
                var vectors = new Dictionary<string, float[]>();
                var client = new ObdeNix.CrossSync.AI.Providers.OpenAiCompatibleClient();
                // Chunks are processed in batches of 16: with 40 chunks the offsets are 0, 16 and
                // 32, and the last batch holds 8. Only chunks whose hash has no reusable vector
                // are sent to the provider.
                for (int offset = 0; offset < chunks.Count; offset += 16)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var missing = chunks.Skip(offset).Take(16).Where(delegate(KnowledgeChunk x) { return !oldVectors.ContainsKey(x.Hash); }).ToList();
                    // Reused vectors are copied only for hashes in the current corpus, so vectors
                    // of deleted or edited chunks drop out of the new file.
                    foreach (KnowledgeChunk chunk in chunks.Skip(offset).Take(16))
                    {
                        float[] reused;
                        if (oldVectors.TryGetValue(chunk.Hash, out reused)) { vectors[chunk.Hash] = reused; }
                    }
                    if (missing.Count > 0)
                    {
                        var embedded = await client.EmbedAsync(profile, apiKey, missing.Select(delegate(KnowledgeChunk x) { return x.Content; }).ToList(), cancellationToken).ConfigureAwait(false);
                        // Results are matched to inputs by position, so a count mismatch would
                        // misassign vectors and is rejected.
                        if (embedded.Count != missing.Count) { throw new InvalidOperationException("Embedding provider returned an unexpected result count."); }
                        for (int i = 0; i < missing.Count; i++) { vectors[missing[i].Hash] = embedded[i]; }
                        // Progress is reported only for batches that needed embedding.
                        _status = "Building semantic index " + Math.Min(offset + 16, chunks.Count) + "/" + chunks.Count;
                    }
                }
                // An empty corpus gives dimension 0, which SearchAsync treats as having no
                // semantic index.
                int dimension = vectors.Count == 0 ? 0 : vectors.First().Value.Length;
                // Reused and new vectors must agree in length, because Cosine returns 0 for
                // vectors of different lengths.
                if (vectors.Values.Any(delegate(float[] x) { return x.Length != dimension; }))
                {
                    throw new InvalidOperationException("Embedding provider returned inconsistent vector dimensions.");
                }
                // Data files are replaced before the manifest, so a file that changed no longer
                // matches the old manifest's checksum if the manifest write never happens.
                await Task.Run(delegate
                {
                    SaveChunks(chunks);
                    SaveKeywordIndex(chunks);
                    LocalFlatVectorStore.Instance.Save(_vectorsPath, vectors);
                }, cancellationToken).ConfigureAwait(false);
                SaveManifest(new KnowledgeManifest
                {
                    Version = 1,
                    CorpusHash = Hash(string.Join("|", chunks.Select(delegate(KnowledgeChunk x) { return x.Hash; }))),
                    EmbeddingProfileId = profile.Id,
                    EmbeddingModel = profile.ModelName,
                    VectorDimension = dimension,
                    ChunksChecksum = FileChecksum(_chunksPath),
                    VectorsChecksum = FileChecksum(_vectorsPath)
                });
                _status = "Semantic + keyword index ready (" + chunks.Count + " chunks)";
            }
            finally { _indexLock.Release(); }
        }

        /// <summary>
        /// Returns at most topK chunks scoring above 0.02, best first. Keyword scores range from 0
        /// to 1.5. When semantic scoring applies, a chunk with a vector gets 0.35 × keyword + 0.65
        /// × cosine: keyword 0.6 and cosine 0.8 give 0.21 + 0.52 = 0.73. Chunks without a vector
        /// keep their raw keyword score.
        /// </summary>
        public async Task<List<KnowledgeChunk>> SearchAsync(string question, AiProviderProfileModel embeddingProfile, string apiKey, int topK, CancellationToken cancellationToken)
        {
            // Brings chunks.jsonl up to date first. The chunks are then read outside the lock as
            // fresh objects on each call, so setting Score does not touch other searches.
            await EnsureKeywordIndexAsync(cancellationToken).ConfigureAwait(false);
            var chunks = await Task.Run(delegate { return LoadChunks(); }, cancellationToken).ConfigureAwait(false);
            // Duplicates are removed so a repeated word is not weighted twice, and the phrase
            // below is built from the de-duplicated terms.
            string[] terms = Terms(question).Distinct().ToArray();
            await Task.Run(delegate
            {
                string[] haystacks = new string[chunks.Count];
                // The section heading and the body are searched together in lower case, matching
                // the lower-cased terms.
                for (int i = 0; i < chunks.Count; i++) { haystacks[i] = (chunks[i].Section + " " + chunks[i].Content).ToLowerInvariant(); }
                double[] weights = TermWeights(haystacks, terms);
                string phrase = string.Join(" ", terms);
                for (int i = 0; i < chunks.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    chunks[i].Score = KeywordScore(haystacks[i], terms, weights, phrase);
                }
            }, cancellationToken).ConfigureAwait(false);
            KnowledgeManifest manifest = LoadManifest();
            bool semanticUsed = false;
            // Semantic scoring needs a vector build made with the same profile id and model name,
            // and a vectors.bin whose checksum still matches the manifest.
            if (embeddingProfile != null && manifest != null && manifest.VectorDimension > 0
                && manifest.EmbeddingProfileId == embeddingProfile.Id && manifest.EmbeddingModel == embeddingProfile.ModelName
                && File.Exists(_vectorsPath) && manifest.VectorsChecksum == FileChecksum(_vectorsPath))
            {
                try
                {
                    // The question is embedded before the vector file is loaded, so a provider
                    // failure skips the load.
                    var result = await new ObdeNix.CrossSync.AI.Providers.OpenAiCompatibleClient().EmbedAsync(embeddingProfile, apiKey, new List<string> { question }, cancellationToken).ConfigureAwait(false);
                    var vectors = await Task.Run(delegate { return LocalFlatVectorStore.Instance.Load(_vectorsPath); }, cancellationToken).ConfigureAwait(false);
                    // Any dimension mismatch between the query vector, the manifest and the stored
                    // vectors leaves the keyword scores unchanged.
                    if (result.Count == 1 && result[0].Length == manifest.VectorDimension && vectors.Values.All(delegate(float[] x) { return x.Length == manifest.VectorDimension; }))
                    {
                        await Task.Run(delegate
                        {
                            foreach (KnowledgeChunk chunk in chunks)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                float[] vector;
                                if (vectors.TryGetValue(chunk.Hash, out vector)) { chunk.Score = chunk.Score * 0.35 + LocalFlatVectorStore.Instance.Cosine(result[0], vector) * 0.65; }
                            }
                        }, cancellationToken).ConfigureAwait(false);
                        _status = "Semantic + keyword index ready";
                        semanticUsed = true;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { _status = "Keyword-only (semantic index unavailable)"; }
            }
            // Keeps the more specific failure text set in the catch above.
            if (!semanticUsed && !_status.StartsWith("Keyword-only")) { _status = "Keyword-only"; }
            // The 0.02 cut-off drops chunks that match no term, and a topK of zero or less returns
            // an empty list.
            return chunks.Where(delegate(KnowledgeChunk x) { return x.Score > 0.02; }).OrderByDescending(delegate(KnowledgeChunk x) { return x.Score; }).Take(topK).ToList();
        }

        /// <summary>
        /// Returns the previous build's vectors only when the manifest names the same profile id
        /// and model and vectors.bin still matches its checksum. A mismatch or an unreadable file
        /// yields an empty map, so every chunk is embedded again.
        /// </summary>
        private Dictionary<string, float[]> LoadReusableVectors(AiProviderProfileModel profile)
        {
            KnowledgeManifest manifest = LoadManifest();
            if (manifest == null || manifest.EmbeddingProfileId != profile.Id || manifest.EmbeddingModel != profile.ModelName
                || !File.Exists(_vectorsPath) || manifest.VectorsChecksum != FileChecksum(_vectorsPath))
            {
                return new Dictionary<string, float[]>();
            }
            try { return LocalFlatVectorStore.Instance.Load(_vectorsPath); }
            catch (Exception) { return new Dictionary<string, float[]>(); }
        }

        // Corpus files live beside the binary, not under %LOCALAPPDATA%.
        private List<KnowledgeChunk> LoadCorpus()
        {
            string corpusPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AI", "Knowledge");
            var chunks = new List<KnowledgeChunk>();
            if (!Directory.Exists(corpusPath)) { return chunks; }
            // Files are sorted by full path so the chunk order, and with it the corpus hash, stays
            // stable between runs. Subfolders are not read.
            foreach (string file in Directory.GetFiles(corpusPath).OrderBy(delegate(string x) { return x; }))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                // The extension check is case-insensitive, like KnowledgeAutoUpdater.HasKnowledge.
                if (extension != ".md" && extension != ".json") { continue; }
                chunks.AddRange(ChunkDocument(Path.GetFileName(file), File.ReadAllText(file)));
            }
            return chunks;
        }

        /// <summary>
        /// Splits a document at heading lines and at about 2400 characters. Text before the first
        /// heading belongs to section Document. Each line starting with # becomes the new section
        /// name, without its leading # and space characters, and is not part of any chunk's
        /// content.
        /// </summary>
        private static IEnumerable<KnowledgeChunk> ChunkDocument(string source, string content)
        {
            string section = "Document", normalized = content.Replace("\r\n", "\n");
            var current = new StringBuilder();
            foreach (string line in normalized.Split('\n'))
            {
                if (line.StartsWith("#"))
                {
                    foreach (KnowledgeChunk x in Flush(source, section, current)) { yield return x; }
                    section = line.TrimStart('#', ' ');
                    current.Clear();
                    continue;
                }
                // The test runs before appending, so chunks stay near 2400 characters, but a
                // single longer line still forms one oversized chunk. Every chunk after a size
                // split keeps the same section name.
                if (current.Length + line.Length > 2400)
                {
                    foreach (KnowledgeChunk x in Flush(source, section, current)) { yield return x; }
                    current.Clear();
                }
                current.AppendLine(line);
            }
            foreach (KnowledgeChunk x in Flush(source, section, current)) { yield return x; }
        }

        /// <summary>
        /// Yields nothing for whitespace-only text, so consecutive headings or runs of blank lines
        /// produce no empty chunks.
        /// </summary>
        private static IEnumerable<KnowledgeChunk> Flush(string source, string section, StringBuilder content)
        {
            string text = content.ToString().Trim();
            if (text.Length == 0) { yield break; }
            yield return new KnowledgeChunk { Source = source, Section = section, Content = text, Hash = Hash(source + "|" + section + "|" + text) };
        }

        /// <summary>
        /// Lower-cases the text and splits it on runs of characters other than letters, decimal
        /// digits and underscore. One-character pieces and the empty pieces left by leading or
        /// trailing separators are dropped, so "Sync to MongoDB v2!" gives sync, to, mongodb, v2.
        /// Null input gives an empty array.
        /// </summary>
        private static string[] Terms(string value)
        {
            return Regex.Split((value ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}_]+").Where(delegate(string x) { return x.Length > 1; }).ToArray();
        }

        /// <summary>
        /// Computes the inverse document frequency ln((N+1)/(df+1)), where df counts haystacks
        /// containing the term as a substring. With 9 chunks and df 4 the weight is ln(10/5) ≈
        /// 0.69. A term found in every chunk gets ln(1) = 0.
        /// </summary>
        private static double[] TermWeights(string[] haystacks, string[] terms)
        {
            var weights = new double[terms.Length];
            for (int i = 0; i < terms.Length; i++)
            {
                int documentFrequency = 0;
                foreach (string haystack in haystacks) { if (haystack.Contains(terms[i])) { documentFrequency++; } }
                weights[i] = Math.Log((haystacks.Length + 1.0) / (documentFrequency + 1.0));
            }
            return weights;
        }

        /// <summary>
        /// Returns the weight share of the question's terms found in the haystack, plus 0.5 when
        /// all the terms appear in order as one phrase. With weights 0.69 and 1.61 and only the
        /// second term present, the score is 1.61 / 2.30 ≈ 0.70. Matching is by substring, so a
        /// term also hits inside longer words.
        /// </summary>
        private static double KeywordScore(string haystack, string[] terms, double[] weights, string phrase)
        {
            if (terms.Length == 0) { return 0; }
            double matched = 0, total = 0;
            int matchedTerms = 0;
            for (int i = 0; i < terms.Length; i++)
            {
                total += weights[i];
                if (!haystack.Contains(terms[i])) { continue; }
                matched += weights[i];
                matchedTerms++;
            }
            // When every weight is zero, because each term occurs in every chunk, the plain
            // fraction of matched terms is used instead.
            double score = total > 0 ? matched / total : (double)matchedTerms / terms.Length;
            if (haystack.Contains(phrase)) { score += 0.5; }
            return score;
        }

        /// <summary>
        /// Writes one JSON object per line to a .tmp file and swaps it in, so readers see either
        /// the old complete file or the new one.
        /// </summary>
        private void SaveChunks(IEnumerable<KnowledgeChunk> chunks)
        {
            string temporaryPath = _chunksPath + ".tmp";
            File.WriteAllLines(temporaryPath, chunks.Select(delegate(KnowledgeChunk x) { return JsonConvert.SerializeObject(x); }));
            LocalFlatVectorStore.Replace(temporaryPath, _chunksPath);
        }

        private List<KnowledgeChunk> LoadChunks()
        {
            if (!File.Exists(_chunksPath)) { return new List<KnowledgeChunk>(); }
            // Blank lines and lines that deserialize to null are skipped. A malformed line makes
            // DeserializeObject throw, and the exception propagates.
            return File.ReadAllLines(_chunksPath).Where(delegate(string x) { return !string.IsNullOrWhiteSpace(x); }).Select(JsonConvert.DeserializeObject<KnowledgeChunk>).Where(delegate(KnowledgeChunk x) { return x != null; }).ToList();
        }

        /// <summary>
        /// Writes a map from each term to its total occurrences across all chunk sections and
        /// contents, using the same tokenizer as searches.
        /// </summary>
        private void SaveKeywordIndex(IEnumerable<KnowledgeChunk> chunks)
        {
            var counts = new Dictionary<string, int>();
            foreach (string term in chunks.SelectMany(delegate(KnowledgeChunk x) { return Terms(x.Section + " " + x.Content); }))
            {
                int count;
                counts[term] = counts.TryGetValue(term, out count) ? count + 1 : 1;
            }
            string temporaryPath = _keywordPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(counts));
            LocalFlatVectorStore.Replace(temporaryPath, _keywordPath);
        }

        /// <summary>
        /// Returns null when the file is missing or is not valid JSON, which callers treat as
        /// having no index. I/O errors are not caught.
        /// </summary>
        private KnowledgeManifest LoadManifest()
        {
            if (!File.Exists(_manifestPath)) { return null; }
            try { return JsonConvert.DeserializeObject<KnowledgeManifest>(File.ReadAllText(_manifestPath)); }
            catch (JsonException) { return null; }
        }

        private void SaveManifest(KnowledgeManifest manifest)
        {
            string temporaryPath = _manifestPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(manifest, Formatting.Indented));
            LocalFlatVectorStore.Replace(temporaryPath, _manifestPath);
        }

        /// <summary>
        /// Returns the Base64 SHA-256 of the file's bytes, or null when the file does not exist.
        /// </summary>
        private static string FileChecksum(string path)
        {
            if (!File.Exists(path)) { return null; }
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return Convert.ToBase64String(sha256.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Returns the Base64 SHA-256 of the UTF-8 text, with null hashed like an empty string. It
        /// is used for chunk identities and the corpus hash.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha256 = SHA256.Create()) { return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))); }
        }
    }
}
