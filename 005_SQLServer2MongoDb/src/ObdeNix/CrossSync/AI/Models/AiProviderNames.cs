/*
 * Holds string constants: three provider names (Ollama, OpenAI, OpenRouter) and four more names,
 * Chat, Code, Embedding and Vision.
 */
namespace ObdeNix.CrossSync.AI.Models
{
    public static class AiProviderNames
    {
        public const string Ollama = "Ollama";
        public const string OpenAI = "OpenAI";
        public const string OpenRouter = "OpenRouter";

        public const string Chat = "Chat";
        public const string Code = "Code";
        public const string Embedding = "Embedding";
        public const string Vision = "Vision";
    }
}
