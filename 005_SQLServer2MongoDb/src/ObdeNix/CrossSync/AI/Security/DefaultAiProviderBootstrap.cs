/*
 * Seeds the settings with a one-time set of built-in provider profiles, each pointing at the same
 * OpenRouter endpoint with its own model. It also stores one shared built-in API key for them in
 * AiSecretStore. Initialize is guarded by the DefaultAiProvidersInitialized flag: the first call
 * sets it whether or not profiles were added, and later calls return false and change nothing.
 * Profiles are added only when the settings hold none. The key is stored before the profiles are
 * added, so an exception from decryption or storage adds no profiles and leaves the flag unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SQLServer2MongoDb.Models;
using ObdeNix.CrossSync.AI.Models;

namespace ObdeNix.CrossSync.AI.Security
{
    internal static class DefaultAiProviderBootstrap
    {
        private const string BootstrapSecret = "BOOTSTRAP_SECRET_PLACEHOLDER";
        private static readonly byte[] SaltBytes =
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
        private const string EncryptedApiKey =
            "ENCRYPTED_API_KEY_PLACEHOLDER";
        private const string OpenRouterBaseUrl = "https://openrouter.ai/api/v1";

        public static bool Initialize(SettingModel setting)
        {
            if (setting == null)
                throw new ArgumentNullException("setting");
            // Returns false for settings that are already initialized; true means this call set
            // the flag.
            if (setting.DefaultAiProvidersInitialized)
                return false;
            if (setting.AiProviderProfiles == null)
                setting.AiProviderProfiles =
                    new System.Collections.ObjectModel.ObservableCollection<
                        AiProviderProfileModel>();

            // A user who already has profiles gets no defaults, but the flag is still set below,
            // so this check never runs again.
            if (ShouldAddDefaultProfiles(setting))
            {
                var defaults = CreateDefaultProfiles();
                var apiKey = DecryptDefaultApiKey();
                if (string.IsNullOrWhiteSpace(apiKey))
                    throw new InvalidOperationException(
                        "The built-in AI credential is invalid.");
                // Each default profile gets its own credential id, all mapped to the same
                // decrypted key.
                var secrets = new Dictionary<string, string>();
                foreach (var profile in defaults)
                    secrets[profile.CredentialId] = apiKey;
                // Stored before the profiles are added, so a storage exception cannot leave
                // profiles without a credential.
                AiSecretStore.Instance.ApplyChanges(secrets, null);
                foreach (var profile in defaults)
                    setting.AiProviderProfiles.Add(profile);
            }
            setting.DefaultAiProvidersInitialized = true;
            return true;
        }

        private static bool ShouldAddDefaultProfiles(SettingModel setting)
        {
            return setting != null
                && !setting.DefaultAiProvidersInitialized
                && (setting.AiProviderProfiles == null
                    || setting.AiProviderProfiles.Count == 0);
        }

        private static List<AiProviderProfileModel> CreateDefaultProfiles()
        {
            return new List<AiProviderProfileModel>
            {
                CreateProfile("builtin-openrouter-chat-v1", "chat", "Chat",
                    "google/gemini-3.7-flash"),
                CreateProfile("builtin-openrouter-embedding-v1", "embedding", "Embedding",
                    "openai/text-embedding-3-large"),
                CreateProfile("builtin-openrouter-vision-v1", "vision", "Vision",
                    "qwen/qwen2.5-vl-72b-instruct"),
                CreateProfile("builtin-openrouter-code-v1", "Code", "Code",
                    "z-ai/glm-5.3-flash")
            };
        }

        /// <summary>
        /// CredentialId is derived from the id; for example, builtin-openrouter-chat-v1 becomes
        /// builtin-openrouter-chat-v1-credential, the key used in the secret store.
        /// </summary>
        private static AiProviderProfileModel CreateProfile(
            string id, string name, string type, string model)
        {
            return new AiProviderProfileModel
            {
                Id = id,
                DisplayName = name,
                Provider = "OpenRouter",
                Type = type,
                BaseUrl = OpenRouterBaseUrl,
                ModelName = model,
                CredentialId = id + "-credential",
                IsDefault = true,
                Enabled = true
            };
        }

        /// <summary>
        /// Decrypts the Base64 ciphertext with AES in CBC mode. The bootstrap secret is hashed with
        /// SHA-256, and that 32-byte hash is stretched with PBKDF2 (Rfc2898DeriveBytes, 1000
        /// iterations, SaltBytes). The first 32 derived bytes become the key and the next 16 the
        /// IV, and padding is the RijndaelManaged default, PKCS7.
        /// </summary>
        private static string DecryptDefaultApiKey()
        {
            var encrypted = Convert.FromBase64String(EncryptedApiKey);
            var secretBytes = Encoding.UTF8.GetBytes(BootstrapSecret);
            byte[] keyBytes = null;
            byte[] plainBytes = null;
            try
            {
                using (var sha = SHA256.Create())
                    keyBytes = sha.ComputeHash(secretBytes);
                using (var derivation = new Rfc2898DeriveBytes(
                    keyBytes, SaltBytes, 1000))
                using (var rijndael = new RijndaelManaged())
                {
                    rijndael.KeySize = 256;
                    rijndael.BlockSize = 128;
                    rijndael.Key = derivation.GetBytes(rijndael.KeySize / 8);
                    // Order matters: the IV is read from the same derivation stream after the key,
                    // so swapping these lines would change both values.
                    rijndael.IV = derivation.GetBytes(rijndael.BlockSize / 8);
                    rijndael.Mode = CipherMode.CBC;
                    using (var decryptor = rijndael.CreateDecryptor())
                        plainBytes = decryptor.TransformFinalBlock(
                            encrypted, 0, encrypted.Length);
                }
                return Encoding.UTF8.GetString(plainBytes);
            }
            finally
            {
                // The intermediate byte arrays are zeroed whether decryption succeeds or throws.
                Array.Clear(secretBytes, 0, secretBytes.Length);
                if (keyBytes != null)
                    Array.Clear(keyBytes, 0, keyBytes.Length);
                if (plainBytes != null)
                    Array.Clear(plainBytes, 0, plainBytes.Length);
            }
        }
    }
}
