/*
 * Persists a map from credential id to secret string as JSON encrypted with Windows DPAPI in
 * current-user scope, in one file under the local application data folder. All reads and writes go
 * through a single lazily created instance and one lock. Each call reloads and decrypts the whole
 * file, so there is no in-memory cache to keep in step. ApplyChanges is a read-modify-write: it
 * loads the map, applies removals, then applies upserts, and writes the result through a temporary
 * file that replaces the original. Decrypt and read failures surface as InvalidOperationException;
 * ApplyChanges answers that by moving the unreadable file aside and starting from an empty map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ObdeNix.CrossSync.AI.Security
{
    public sealed class AiSecretStore
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data protected with different
        /// entropy will not decrypt here.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("ObdeNix.CrossSync.AI.Secrets.v1");
        private static readonly Lazy<AiSecretStore> Current =
            new Lazy<AiSecretStore>(() => new AiSecretStore());
        private readonly string _filePath;
        private readonly object _syncRoot = new object();

        public static AiSecretStore Instance
        {
            get { return Current.Value; }
        }

        private AiSecretStore()
        {
            string localData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            _filePath = Path.Combine(localData, "ObdeNix.CrossSync",
                "ai-secrets.dat");
        }

        public bool HasSecret(string credentialId)
        {
            // True only when a non-empty value is stored; because GetSecret can throw
            // InvalidOperationException for an unreadable file, so can this.
            return !(string.IsNullOrEmpty(GetSecret(credentialId)));
        }

        public string GetSecret(string credentialId)
        {
            // A blank id returns null before the file is touched.
            if (string.IsNullOrWhiteSpace(credentialId))
                return null;
            lock (_syncRoot)
            {
                string value;
                return Load().TryGetValue(credentialId, out value) ? value : null;
            }
        }

        public void ApplyChanges(
            IDictionary<string, string> changes,
            IEnumerable<string> removedCredentialIds)
        {
            // With nothing to remove or change, there is no load and no write, so an empty save
            // never rewrites or backs up the file.
            if ((changes == null || changes.Count == 0)
                && (removedCredentialIds == null
                    || !System.Linq.Enumerable.Any(removedCredentialIds)))
                return;
            lock (_syncRoot)
            {
                Dictionary<string, string> secrets;
                try
                {
                    secrets = Load();
                }
                catch (InvalidOperationException)
                {
                    // An unreadable credential store belongs to another Windows user or a
                    // corrupt profile. Preserve it instead of failing every profile save.
                    BackupUnreadableStore();
                    secrets = new Dictionary<string, string>();
                }
                // Removals run before upserts, so an id that is both removed and given a value in
                // changes ends up stored.
                if (removedCredentialIds != null)
                {
                    foreach (var credentialId in removedCredentialIds)
                    {
                        if (!string.IsNullOrWhiteSpace(credentialId))
                            secrets.Remove(credentialId);
                    }
                }
                if (changes != null)
                {
                    foreach (var entry in changes)
                    {
                        if (string.IsNullOrWhiteSpace(entry.Key))
                            continue;
                        // A blank value deletes the id rather than storing an empty secret; for
                        // example, changes {a: x, b: blank} set a and remove b.
                        if (string.IsNullOrWhiteSpace(entry.Value))
                            secrets.Remove(entry.Key);
                        else
                            secrets[entry.Key] = entry.Value;
                    }
                }
                Save(secrets);
            }
        }

        private Dictionary<string, string> Load()
        {
            // A missing file is an empty store, not an error.
            if (!File.Exists(_filePath))
                return new Dictionary<string, string>();
            try
            {
                byte[] cipherText = File.ReadAllBytes(_filePath);
                byte[] plainText = ProtectedData.Unprotect(cipherText, Entropy,
                    DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plainText);
                // A JSON null literal deserializes to null and is mapped to an empty map.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json)
                    ?? new Dictionary<string, string>();
            }
            catch (CryptographicException ex)
            {
                // Wrapped so that callers handle one exception type; ApplyChanges relies on this
                // to detect an unreadable store.
                throw new InvalidOperationException(
                    "Cannot decrypt AI credentials for the current Windows user.", ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "Cannot read AI credential storage.", ex);
            }
        }

        private void Save(Dictionary<string, string> secrets)
        {
            string directory = Path.GetDirectoryName(_filePath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            // Writing to a sibling .tmp file first leaves the previous file intact if the write
            // fails. File.Replace then swaps the new file in, and File.Move is used when there is
            // no file to replace yet.
            var tempPath = _filePath + ".tmp";
            try
            {
                byte[] plainText = Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(secrets));
                byte[] cipherText = ProtectedData.Protect(plainText, Entropy,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(tempPath, cipherText);
                if (File.Exists(_filePath))
                    File.Replace(tempPath, _filePath, null);
                else
                    File.Move(tempPath, _filePath);
            }
            catch (Exception ex)
            {
                // Any failure here, including encryption, reaches the caller as
                // InvalidOperationException.
                throw new InvalidOperationException(
                    "Cannot save AI credentials.", ex);
            }
        }

        private void BackupUnreadableStore()
        {
            if (!File.Exists(_filePath))
                return;
            // A UTC timestamp suffix down to the second, as yyyyMMddHHmmss, gives each backup its
            // own name beside the store.
            var backupPath = _filePath + ".corrupt-" +
                DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            try
            {
                File.Move(_filePath, backupPath);
            }
            catch (IOException ex)
            {
                // If the move fails, the exception escapes ApplyChanges before Save, so the
                // unreadable file is not overwritten.
                throw new InvalidOperationException(
                    "Cannot back up the unreadable AI credential storage.", ex);
            }
        }
    }
}
