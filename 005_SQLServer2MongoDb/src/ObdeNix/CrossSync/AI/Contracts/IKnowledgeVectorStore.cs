/*
 * Declares loading and saving a key-to-vector map at a file path, and the cosine similarity of two
 * vectors.
 */
using System.Collections.Generic;

namespace ObdeNix.CrossSync.AI.Contracts
{
    // Reads/writes the vector cache.
    public interface IKnowledgeVectorStore
    {
        Dictionary<string, float[]> Load(string filePath);
        void Save(string filePath, IDictionary<string, float[]> vectors);
        double Cosine(float[] left, float[] right);
    }
}
