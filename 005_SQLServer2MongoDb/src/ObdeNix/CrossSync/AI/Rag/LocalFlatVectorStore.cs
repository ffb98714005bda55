/*
 * Stores embedding vectors keyed by chunk hash in a flat binary file and scores them by cosine
 * similarity. The file holds a 32-bit entry count, then for each entry the BinaryWriter
 * length-prefixed hash string, a 32-bit dimension and that many 32-bit floats. Save and Load
 * enforce the same limits of 100000 entries and 16384 dimensions. AiKnowledgeService also uses
 * Replace to swap in its own .tmp files.
 */
using ObdeNix.CrossSync.AI.Contracts;
using System;
using System.Collections.Generic;
using System.IO;

namespace ObdeNix.CrossSync.AI.Rag
{
    internal sealed class LocalFlatVectorStore : IKnowledgeVectorStore
    {
        public static readonly LocalFlatVectorStore Instance = new LocalFlatVectorStore();
        private LocalFlatVectorStore() { }

        public Dictionary<string, float[]> Load(string filePath)
        {
            var vectors = new Dictionary<string, float[]>();
            // A missing file reads as an empty map.
            if (!File.Exists(filePath)) { return vectors; }
            using (var stream = File.OpenRead(filePath))
            using (var reader = new BinaryReader(stream))
            {
                int count = reader.ReadInt32();
                if (count < 0 || count > 100000) { throw new InvalidDataException("Vector count is outside the allowed range."); }
                for (int i = 0; i < count; i++)
                {
                    string hash = reader.ReadString();
                    int dimension = reader.ReadInt32();
                    if (dimension <= 0 || dimension > 16384) { throw new InvalidDataException("Vector dimension is outside the allowed range."); }
                    // Checks that dimension × 4 bytes remain before allocating, so a corrupt
                    // dimension fails fast; a dimension of 1536 needs 6144 bytes.
                    if ((long)dimension * 4 > stream.Length - stream.Position) { throw new InvalidDataException("Vector file is truncated."); }
                    var vector = new float[dimension];
                    for (int j = 0; j < dimension; j++) { vector[j] = reader.ReadSingle(); }
                    // A repeated hash keeps the later vector.
                    vectors[hash] = vector;
                }
            }
            return vectors;
        }

        public void Save(string filePath, IDictionary<string, float[]> vectors)
        {
            // Checked before the .tmp file is created, so an oversized map writes nothing.
            if (vectors.Count > 100000) { throw new InvalidOperationException("Vector count exceeds the local store limit."); }
            string temporaryPath = filePath + ".tmp";
            using (var stream = File.Create(temporaryPath))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(vectors.Count);
                foreach (var pair in vectors)
                {
                    // Throwing here stops before Replace, so the existing file stays as it was.
                    if (pair.Value == null || pair.Value.Length == 0 || pair.Value.Length > 16384)
                    {
                        throw new InvalidOperationException("Embedding dimension is outside the local store limit.");
                    }
                    writer.Write(pair.Key);
                    writer.Write(pair.Value.Length);
                    for (int i = 0; i < pair.Value.Length; i++) { writer.Write(pair.Value[i]); }
                }
            }
            Replace(temporaryPath, filePath);
        }

        /// <summary>
        /// Returns a value from -1 to 1, or 0 for null, empty, unequal-length or all-zero vectors.
        /// For example, [1,0] and [1,1] give 1 / (1 × 1.414) ≈ 0.71.
        /// </summary>
        public double Cosine(float[] left, float[] right)
        {
            if (left == null || right == null || left.Length != right.Length || left.Length == 0) { return 0; }
            double dot = 0, leftNorm = 0, rightNorm = 0;
            for (int i = 0; i < left.Length; i++) { dot += left[i] * right[i]; leftNorm += left[i] * left[i]; rightNorm += right[i] * right[i]; }
            if (leftNorm == 0 || rightNorm == 0) { return 0; }
            return dot / (Math.Sqrt(leftNorm) * Math.Sqrt(rightNorm));
        }

        /// <summary>
        /// Moves a finished .tmp file over the target. File.Replace is used without a backup when
        /// the target exists, and a plain move otherwise.
        /// </summary>
        public static void Replace(string temporaryPath, string filePath)
        {
            if (File.Exists(filePath)) { File.Replace(temporaryPath, filePath, null); return; }
            File.Move(temporaryPath, filePath);
        }
    }
}
